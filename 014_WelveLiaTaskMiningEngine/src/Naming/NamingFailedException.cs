namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>A naming request that gave no usable answer within its attempts; the last error is the inner exception.</summary>
internal sealed class NamingFailedException(string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>One failure line for the run log: the batch label and what went wrong.</summary>
    public static string Describe(Exception exception, string label) =>
        exception is NamingFailedException ? exception.Message : $"{label}: {exception.Message}";
}
