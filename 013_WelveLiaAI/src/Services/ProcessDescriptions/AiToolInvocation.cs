using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Interaction;

namespace WelveLia.AI.Services.ProcessDescriptions;

public static class AiToolInvocation
{
    /// <summary>
    /// Выполняет инструмент, пока окончательный <see cref="AiOperationResult"/> ещё не получен.
    /// Как только результат готов, цикл вызова инструментов прерывается.
    /// </summary>
    public static async ValueTask<object?> InvokeAsync(
        FunctionInvocationContext invocation,
        AiRequestContext request,
        CancellationToken cancellationToken)
    {
        // Once a result exists, the tool is not run. The model gets a fixed message, and the loop
        // stops.
        if (request.Result is not null)
        {
            invocation.Terminate = true;
            return "The final response is ready for delivery.";
        }

        var result = await invocation.Function.InvokeAsync(invocation.Arguments, cancellationToken);
        // The tool may itself set the result. Checking again ends the loop right after that call
        // while still returning its output.
        if (request.Result is not null)
        {
            invocation.Terminate = true;
        }

        return result;
    }
}
