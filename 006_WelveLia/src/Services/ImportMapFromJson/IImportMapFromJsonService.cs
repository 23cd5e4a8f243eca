/*
 * Contract that imports a map from a JSON DTO for a user and returns a Guid.
 */
using WelveLia.ViewModels.Map.Import;

namespace WelveLia.Services.ImportMapFromJson;

public interface IImportMapFromJsonService
{
    Task<Guid> Import(
        ImportMapFromJsonDto dto,
        WelveLia.Services.Interfaces.Core.Identity.Users.UserDto user,
        CancellationToken cancellationToken = default);
}
