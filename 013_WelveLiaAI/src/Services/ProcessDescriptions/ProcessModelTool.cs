/*
 * Wraps ProcessDescriptionService calls as chat-model tools that all share one AiRequestContext.
 * The two read tools page through the selected maps by map index (and by fragment index within a
 * map) and hand the model the service result serialized as JSON. The two answer tools run
 * ExecuteAsync, store its output on the request's Result and give the model only a fixed
 * confirmation string. The final text therefore reaches the caller through the shared context, not
 * through the tool return value.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Interaction;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
///   Exposes the process description entry points and the selected model readers to the chat model.
/// </summary>
public sealed class ProcessModelTool(
    ProcessDescriptionService descriptions,
    AiRequestContext request)
{
    private readonly ProcessDescriptionService _descriptions = descriptions;
    /// <summary>
    /// Every tool reads this same context, and the answer tools overwrite its Result, so the last
    /// answer tool invoked decides what is delivered.
    /// </summary>
    private readonly AiRequestContext _request = request;

    /// <summary>
    /// AIFunctionFactory builds each tool's schema from the method parameters and uses the
    /// Description attributes as the text the model sees.
    /// </summary>
    public IReadOnlyList<AITool> AsAITools() => [
        AIFunctionFactory.Create(DescribeProcess),
        AIFunctionFactory.Create(AskAboutSelectedElements),
        AIFunctionFactory.Create(ReadSelectedModelOverview),
        AIFunctionFactory.Create(ReadSelectedModelFragment)];

    [Description(
        "Read the COMPLETE structure of an explicitly attached map: every node and connector, containment, " +
        "labels, branches and focus. Start with mapIndex=0 and iterate mapCount. Use this first for questions " +
        "about what is on the map or its overall flow. Property values and comments are available separately " +
        "through ReadSelectedModelFragment.")]
    public async Task<string> ReadSelectedModelOverview(
        int mapIndex = 0,
        CancellationToken cancellationToken = default)
        => JsonSerializer.Serialize(
            await _descriptions.ReadOverviewAsync(_request, mapIndex, cancellationToken));

    [Description(
        "Read an authorized semantic fragment of the explicitly selected model states. Start at mapIndex=0, " +
        "fragmentIndex=0; iterate all mapCount and fragmentCount entries for a complete analysis. Includes " +
        "focus, containment, links, properties and comments. Never infer unselected versions. For a final " +
        "description use DescribeProcess instead.")]
    public async Task<string> ReadSelectedModelFragment(
        int mapIndex = 0,
        int fragmentIndex = 0,
        CancellationToken cancellationToken = default)
        => JsonSerializer.Serialize(
            await _descriptions.ReadFragmentAsync(_request, mapIndex, fragmentIndex, cancellationToken));

    [Description(
        "Generate the complete BPMN description of the maps and exact branches selected in this request. Uses " +
        "live accepted edits, properties, hierarchy, links and comments. Returns the final answer directly.")]
    public async Task<string> DescribeProcess(CancellationToken cancellationToken = default)
    {
        // The true flag is the only difference from AskAboutSelectedElements, which passes false
        // to the same ExecuteAsync call.
        _request.Result = await _descriptions.ExecuteAsync(_request, true, cancellationToken);
        // The model gets this message instead of the generated text, which stays in Result.
        return "The final response is ready for delivery.";
    }

    [Description(
        "Answer the user's question about selected maps, nodes or connectors, preserving their full process " +
        "context. Uses only the selection and question from this request.")]
    public async Task<string> AskAboutSelectedElements(CancellationToken cancellationToken = default)
    {
        _request.Result =
            await _descriptions.ExecuteAsync(_request, false, cancellationToken);
        return "The final response is ready for delivery.";
    }
}
