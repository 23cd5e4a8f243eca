/*
 * A merged span of activity with its summed credited seconds.
 */
namespace WelveLia.TaskMining.Read;

public readonly record struct DayPiece(DateTime Start, DateTime End, double CreditedSeconds);
