/*
 * Stores uploaded event-log files as separate files in one directory, each under a fresh key made
 * of a GUID and a filtered, lowercased extension. The root is either passed in directly or
 * resolved from Ai:EventLogSpool:Root, falling back to PSTempFolder/event-logs under the content
 * root, and it is created at construction. Saving, opening, checking and deleting all build their
 * path through PathOf, so a key must be a bare file name. The key and length returned by SaveAsync
 * are what callers later pass back.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Настройки спула исходных журналов. Если каталог не задан, используется подкаталог
/// «event-logs» внутри PSTempFolder относительно корня содержимого приложения.
/// </summary>
public sealed class EventLogSpoolOptions
{
    public const string SectionName = "Ai:EventLogSpool";

    /// <summary>Каталог спула; пусто — каталог «event-logs» внутри PSTempFolder.</summary>
    public string? Root { get; set; }
}

/// <summary>
/// Спул исходных event-log файлов в каталоге файловой системы: по файлу на ключ. При ошибке
/// записи недописанный файл удаляется.
/// </summary>
public sealed class FileSystemEventLogSpool : IEventLogSpool
{
    private const int BufferSize = 64 * 1024;

    private readonly string _root;

    public FileSystemEventLogSpool(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Корень спула журналов не задан", nameof(root));
        // The root is made absolute once, so later combined paths do not shift if the current
        // directory changes; a relative Root is resolved against the current directory, not the
        // content root.
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
    }

    /// <summary>Каталог спула: явный Root из настроек, иначе «event-logs» внутри PSTempFolder
    /// (см. класс).</summary>
    public FileSystemEventLogSpool(
        IOptions<EventLogSpoolOptions> options,
        IConfiguration configuration,
        IHostEnvironment environment)
        : this(ResolveRoot(options.Value, configuration, environment))
    {
    }

    private static string ResolveRoot(
        EventLogSpoolOptions options,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(options.Root))
            return options.Root;
        string? pstemp = configuration["PSTempFolder"];
        if (string.IsNullOrWhiteSpace(pstemp))
            throw new InvalidOperationException(
                "Не задан PSTempFolder: спул задач загрузки не может быть создан. " +
                "Укажите PSTempFolder или Ai:EventLogSpool:Root");
        // For example, content root "/app" and PSTempFolder "tmp" give "/app/tmp/event-logs"; an
        // absolute PSTempFolder makes Path.Combine drop the content root.
        return Path.Combine(environment.ContentRootPath, pstemp, "event-logs");
    }

    public async Task<SpoolEntry> SaveAsync(Stream source, string fileName, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(fileName);
        // An extension longer than 16 characters or holding anything but dots, underscores,
        // letters and digits is dropped, e.g. "a.x y" gives a key with no extension.
        if (extension.Length > 16 || extension.Any(symbol => symbol != '.'
            && symbol != '_'
            && !char.IsLetterOrDigit(symbol)))
        {
            extension = string.Empty;
        }
        string spoolId = $"{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
        string path = PathOf(spoolId);
        // CreateNew fails on an existing file instead of overwriting it.
        await using var target = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous);
        try
        {
            await source.CopyToAsync(target, BufferSize, cancellationToken);
        }
        catch
        {
            // The stream is closed first because it holds the file with FileShare.None, which can
            // block the delete.
            await target.DisposeAsync();
            File.Delete(path);
            throw;
        }

        return new SpoolEntry(spoolId, target.Length);
    }

    /// <summary>
    /// FileShare.Delete lets Delete remove the file while a reader still has it open.
    /// </summary>
    public Stream OpenRead(string spoolId) =>
        new FileStream(PathOf(spoolId), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            BufferSize, FileOptions.Asynchronous);

    public bool Exists(string spoolId) => File.Exists(PathOf(spoolId));

    public void Delete(string spoolId)
    {
        string path = PathOf(spoolId);
        if (File.Exists(path))
            File.Delete(path);
    }

    public IReadOnlyList<SpoolFile> ListFiles()
    {
        if (!Directory.Exists(_root))
            return [];
        // The file name is the key, so each listed entry can be passed back to the key-based
        // methods.
        return new DirectoryInfo(_root).EnumerateFiles()
            .Select(file => new SpoolFile(file.Name, file.CreationTimeUtc))
            .ToList();
    }

    private string PathOf(string spoolId)
    {
        // A key with a directory part, such as "sub/x.csv", differs from its file name and is
        // rejected.
        if (string.IsNullOrWhiteSpace(spoolId) || spoolId != Path.GetFileName(spoolId))
            throw new ArgumentException("Недопустимый ключ спула", nameof(spoolId));
        return Path.Combine(_root, spoolId);
    }
}
