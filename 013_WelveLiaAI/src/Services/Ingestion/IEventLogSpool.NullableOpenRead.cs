namespace WelveLia.AI.Services.Ingestion;

// Хранилище загруженных файлов на диске для фоновой обработки.
public interface IEventLogSpool
{
    Task<SpoolEntry> SaveAsync(Stream source, string fileName, CancellationToken cancellationToken);

    // Поток только для чтения спулонного файла, либо null, если файл уже удалён.
    Stream? OpenRead(string spoolId);

    /// <summary>
    /// A true result here does not remove the need to handle a null from OpenRead.
    /// </summary>
    bool Exists(string spoolId);

    // Удаляет ровно один спулонный файл.
    void Delete(string spoolId);

    // Все файлы спула.
    IReadOnlyList<SpoolFile> ListFiles();
}
