using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using BinaryData = WelveLia.Domain.ProcessModeling.Entities.BinaryData;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ExternalStorage;

/// <summary>Keeps file contents as rows of ExternalStorage.BinaryData.</summary>
public class PostgresStorage(ExternalStorageDbContext db) : IObjectStorage
{
    public async Task<byte[]> GetAsBytes(Guid id, CancellationToken cancellationToken = default) =>
        await db.BinaryData.Where(p => p.Id == id).Select(p => p.Data).FirstOrDefaultAsync(cancellationToken)
        ?? throw new FileNotFoundException($"Object {id} not found");

    public async Task<Stream> GetAsStream(Guid id, CancellationToken cancellationToken = default) =>
        new MemoryStream(await GetAsBytes(id, cancellationToken), false);

    public Task Add(Guid id, IFormFile file, CancellationToken cancellationToken = default) =>
        AddRange([(id, file)], cancellationToken);

    public async Task AddRange(IReadOnlyCollection<(Guid Id, IFormFile File)> entities, CancellationToken cancellationToken = default)
    {
        foreach (var (id, file) in entities)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, cancellationToken);
            db.BinaryData.Add(new BinaryData { Id = id, Data = ms.ToArray() });
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task RemoveRange(Guid[] ids, CancellationToken cancellationToken = default) =>
        db.BinaryData.Where(p => ids.Contains(p.Id)).ExecuteDeleteAsync(cancellationToken);
}
