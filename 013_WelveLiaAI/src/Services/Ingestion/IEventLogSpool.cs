namespace WelveLia.AI.Services.Ingestion;

/// <summary>Файл спула и время его создания.</summary>
/// <param name="SpoolId">Ключ, возвращённый <see cref="IEventLogSpool.SaveAsync"/>.</param>
/// <param name="CreatedAtUtc">Дата создания файла в спуле.</param>
public sealed record SpoolFile(string SpoolId, DateTime CreatedAtUtc);

/// <summary>
/// Спул исходных event-log файлов: хранение загруженных файлов по ключу.
/// </summary>
public interface IEventLogSpool
{
    /// <summary>Стримит выданный файл в спул и возвращает ключ, под которым он появился.</summary>
    Task<SpoolEntry> SaveAsync(Stream source, string fileName, CancellationToken cancellationToken);

    /// <summary>Открывает файл спула на чтение.</summary>
    Stream OpenRead(string spoolId);

    /// <summary>Есть ли файл спула с таким ключом.</summary>
    bool Exists(string spoolId);

    /// <summary>Удаляет файл спула, если он есть.</summary>
    void Delete(string spoolId);

    /// <summary>Все файлы спула с датами создания.</summary>
    IReadOnlyList<SpoolFile> ListFiles();
}
