/*
 * Transient storage for metrics archives, one per quarter: gives a quarter's path, opens its write
 * or read stream, or deletes it.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry;

namespace WelveLia.Services.Interfaces.Telemetry;

public interface IQuarterlyMetricsArchiveStorage : ITransientService
{
    string GetPath(CalendarQuarter quarter);
    Stream OpenWrite(CalendarQuarter quarter);
    Stream OpenRead(CalendarQuarter quarter);
    void Delete(CalendarQuarter quarter);
}
