/*
 * An operation's start time and the seconds credited to it, before grouping.
 */
namespace WelveLia.TaskMining.Read;

public readonly record struct CreditedOperation(DateTime Start, double DurationSeconds);
