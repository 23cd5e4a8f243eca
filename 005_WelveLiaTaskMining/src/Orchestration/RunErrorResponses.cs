using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Models;
using System.ClientModel;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// The stable <see cref="TaskMiningRun.ErrorCode"/> contract. The UI localizes the run from the
/// code, so the codes stay machine-readable.
/// </summary>
public static class RunErrorCodes
{
    /// <summary>Unclassified processing failure.</summary>
    public const string Failed = "processing_failed";

    /// <summary>An AI-features run without a configured AI profile or credentials.</summary>
    public const string AiNotConfigured = "ai_not_configured";

    /// <summary>The embedder could not be reached while processing.</summary>
    public const string AiUnavailable = "ai_unavailable";

    /// <summary>The imported model is missing, incompatible, or trained with another embedder.</summary>
    public const string Retrain = "retrain_required";

    /// <summary>Pipeline parameters rejected by validation.</summary>
    public const string InvalidParameters = "invalid_parameters";

    /// <summary>The run was stopped by an explicit user request — a deliberate case, not a failure.</summary>
    public const string Stopped = "processing_stopped";

    /// <summary>An inaccessible Operation supported activities reference.</summary>
    public const string InvalidOperationSupport = "invalid_operation_support";

    /// <summary>An inaccessible Process supported activities reference.</summary>
    public const string InvalidProcessSupport = "invalid_process_support";

    /// <summary>An out-of-range Maximum transition pause parameter value.</summary>
    public const string InvalidMaxPause = "invalid_max_pause";

    /// <summary>
    /// Reads the stop flag first, then the code; an absent code yields null and an unrecognized code
    /// maps to <see cref="Failed"/>.
    /// </summary>
    public static string? Read(string? code, RunStatus status) =>
        status == RunStatus.Cancelled
            ? Stopped
            : string.IsNullOrWhiteSpace(code)
                ? null
                : code is Failed or AiNotConfigured or AiUnavailable or Retrain or InvalidParameters or Stopped
                    or InvalidOperationSupport or InvalidProcessSupport or InvalidMaxPause
                    ? code
                    : Failed;

    /// <summary>
    /// Classifies a processing exception into a code.
    /// </summary>
    public static string FromException(Exception error) =>
        error is PublicProcessingException ? AiNotConfigured
        : error is ModelFormatException or ModelIncompatibleException or EmbedderChangedException ? Retrain
        : error is HttpRequestException or TimeoutException or ClientResultException ? AiUnavailable
        : error is ArgumentException ? InvalidParameters
        : Failed;
}

/// <summary>
/// A processing failure whose message is safe to render verbatim.
/// </summary>
internal sealed class PublicProcessingException(string message) : Exception(message);
