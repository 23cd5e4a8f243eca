namespace WelveLia.Domain.Common.Interfaces;

public interface IConcurrencyVersion
{
    /// <summary>
    /// Represents concurrency version. In the event's context, it is used to ensure that the event is processed in the same context.
    /// </summary>
    long ConcurrencyVersion { get; set; }
}
