/*
 * Markup progress events for projects and rules; only projects have a cancelled value.
 */
namespace WelveLia.Domain.TaskMining.Enums;

public enum MarkupStatusType
{
    ProjectMarkupStarted = 0,
    ProjectMarkupFinished = 1,
    ProjectMarkupFinishedWithError = 2,
    ProjectMarkupCancelled = 3,
    RuleMarkupStarted = 4,
    RuleMarkupFinished = 5,
    RuleMarkupFinishedWithError = 6
}
