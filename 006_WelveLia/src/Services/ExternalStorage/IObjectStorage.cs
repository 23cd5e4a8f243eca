/*
 * Low-level content store keyed by Guid. It reads content as bytes or as a stream, adds one or
 * many uploaded files under IDs chosen by the caller, and removes content by an array of IDs.
 */
using Microsoft.AspNetCore.Http;

namespace WelveLia.Services.ExternalStorage;

public interface IObjectStorage
{
    Task<byte[]> GetAsBytes(Guid id, CancellationToken cancellationToken = default);

    Task<Stream> GetAsStream(Guid id, CancellationToken cancellationToken = default);

    Task Add(Guid id, IFormFile file, CancellationToken cancellationToken = default);

    Task AddRange(IReadOnlyCollection<(Guid Id, IFormFile File)> entities, CancellationToken cancellationToken = default);

    Task RemoveRange(Guid[] ids,
        CancellationToken cancellationToken = default);
}
