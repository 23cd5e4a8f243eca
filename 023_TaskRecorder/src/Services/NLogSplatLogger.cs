using Splat;

namespace TaskRecorder.Services;

/// <summary>
/// Hands this.Log() of the view models and services to NLog (NLog.config), under the caller's type name.
/// </summary>
public class NLogSplatLogger : ILogger
{
    public LogLevel Level => LogLevel.Debug;

    public void Write(string message, LogLevel logLevel) => Write(null, message, typeof(NLogSplatLogger), logLevel);

    public void Write(Exception exception, string message, LogLevel logLevel) => Write(exception, message, typeof(NLogSplatLogger), logLevel);

    public void Write(string message, Type type, LogLevel logLevel) => Write(null, message, type, logLevel);

    // Splat's levels Debug..Fatal are 1..5, as NLog's ordinals are.
    public void Write(Exception? exception, string message, Type type, LogLevel logLevel) =>
        NLog.LogManager.GetLogger(type.FullName).Log(NLog.LogLevel.FromOrdinal((int)logLevel), exception, message);
}
