using System;
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Исправляет типы связей между пулами: если связь, не являющаяся MessageFlow или Association,
/// связывает элементы разных пулов — конвертирует в MessageFlow.
/// </summary>
public sealed class FixCrossPoolConnectionTypesRule : IBpmnNormalizationRule
{
    public string Name => "Исправление типов связей между пулами (BPMN)";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        int fixedCount = 0;

        // The loop iterates a snapshot, so edge changes made through the context don't disturb the
        // enumeration.
        foreach (var edge in context.Graph.Edges.ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Пропускаем MessageFlow и Association — они могут быть cross-pool
            if (edge.Type == EdgeType.MessageFlow || edge.Type == EdgeType.Association)
            {
                continue;
            }

            var sourcePool = BpmnFlowPoolResolver.Resolve(edge.Source);
            var targetPool = BpmnFlowPoolResolver.Resolve(edge.Target);

            // Null в одном из полей = элемент не привязан к пулу (top-level) — не трогаем
            if (sourcePool == null || targetPool == null)
            {
                continue;
            }

            // Cross-pool: source и target в разных пулах
            if (!sourcePool.Equals(targetPool, StringComparison.OrdinalIgnoreCase))
            {
                context.ChangeEdgeType(edge, EdgeType.MessageFlow);
                fixedCount++;
            }
        }

        if (fixedCount > 0)
        {
            context.Log($"Конвертировано {fixedCount} cross-pool связей в MessageFlow");
        }
    }
}
