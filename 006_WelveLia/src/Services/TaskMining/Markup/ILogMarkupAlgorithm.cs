/*
 * Defines log markup as a void preparation step and MarkupLog, returning IOperationResult of
 * MarkupLogResult.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.TaskMining.Markup;

public interface ILogMarkupAlgorithm
{
    void PrepareLogForMarkup();
    IOperationResult<MarkupLogResult> MarkupLog();
}
