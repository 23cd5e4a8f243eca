/*
 * Declares the map import entry point: a UserDto, an import command and options go in, and a
 * MapImportResult comes back asynchronously.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public interface IMapImportService : IScopedService
{
    Task<MapImportResult> Import(
        UserDto user,
        MapImportCommand command,
        MapImportOptions options,
        CancellationToken cancelToken);
}
