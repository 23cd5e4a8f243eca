/*
 * Static wrapper around one NLog logger named "RecorderLogger", so the NLog configuration rules
 * for that name decide whether entries are written and where they go.
 */
using System.Text.Json;
using NLog;

namespace TaskRecorder.Shared
{
    public static class RecorderLogger
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("RecorderLogger");

        public static void LogInfo(string message)
        {
            RecorderLogger.Logger.Info(message);
        }

        public static void LogMetric(string message)
        {
            // Metrics are written at Trace level, so they appear only if Trace is enabled for this
            // logger.
            Logger.Trace(message);
        }

        public static void LogError(string message)
        {
            RecorderLogger.Logger.Error(message);
        }

        public static void LogError(Exception ex)
        {
            RecorderLogger.Logger.Error<Exception>(ex);
        }

        public static void LogError(Exception ex, string message)
        {
            RecorderLogger.Logger.Error(ex, message);
        }

        public static void LogError(Exception ex, string message, object additionalData)
        {
            // Writes two separate error entries. If serializing additionalData throws, the first
            // entry has already been written.
            RecorderLogger.Logger.Error(ex, message);
            RecorderLogger.Logger.Error(JsonSerializer.Serialize(additionalData));
        }
    }
}
