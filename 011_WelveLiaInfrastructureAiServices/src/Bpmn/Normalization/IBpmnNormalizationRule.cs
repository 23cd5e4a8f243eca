/*
 * Declares one named normalization step that acts on a shared BPMN normalization context.
 */
using System.Threading;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

public interface IBpmnNormalizationRule
{
    string Name { get; }
    void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken);
}
