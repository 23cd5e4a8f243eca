/*
 * Declares the current time as a UTC value, a UTC offset value and a local value.
 */
namespace WelveLia.Application.Interfaces.Core.Utilits;

public interface IDateTimeProvider
{
    public DateTime UtcNow { get; }
    public DateTimeOffset UtcNowOffset { get; }
    public DateTime Now { get; }
    
}
