/*
 * Reads the system clock afresh on each property access, as a UTC DateTime, a UTC DateTimeOffset
 * or a local DateTime.
 */
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Infrastructure.Utilities;

public class DateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTimeOffset UtcNowOffset => DateTimeOffset.UtcNow;
    public DateTime Now => DateTime.Now;
}
