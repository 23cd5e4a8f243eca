/*
 * Maps each calendar quarter to one file, named by its ArchiveFileName, in a fixed folder under
 * the host content root, and creates, opens or deletes that file.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Quarterly;

/// <summary>
/// Хранит архивы каждый в отдельном файле в подкаталоге корня приложения.
/// </summary>
internal sealed class QuarterlyMetricsArchiveStorage(IHostEnvironment environment) : IQuarterlyMetricsArchiveStorage, ITransientService
{
    private string ArchiveDirectory => Path.Combine(environment.ContentRootPath, DirectoryName);

    public string GetPath(CalendarQuarter quarter)
    {
        return Path.Combine(this.ArchiveDirectory, quarter.ArchiveFileName);
    }

    public Stream OpenWrite(CalendarQuarter quarter)
    {
        // The folder is created on the first write if it is missing.
        Directory.CreateDirectory(this.ArchiveDirectory);

        // File.Create overwrites an existing file, so writing a quarter again replaces its
        // archive.
        return File.Create(this.GetPath(quarter));
    }

    public Stream OpenRead(CalendarQuarter quarter)
    {
        return File.OpenRead(this.GetPath(quarter));
    }

    public void Delete(CalendarQuarter quarter)
    {
        File.Delete(this.GetPath(quarter));
    }

    private const string DirectoryName = "ux-metrics-archives";
}
