/*
 * Fixed read-only message for a past epoch; the hint overload appends its text after a single
 * space.
 */
namespace WelveLia.TaskMining.Orchestration;

public class EpochReadOnlyException : Exception
{
    public const string BaseMessage =
        "Открыта прошлая эпоха обучения — она доступна только для просмотра.";

    public EpochReadOnlyException() : base(BaseMessage) { }

    public EpochReadOnlyException(string hint) : base(BaseMessage + " " + hint) { }
}
