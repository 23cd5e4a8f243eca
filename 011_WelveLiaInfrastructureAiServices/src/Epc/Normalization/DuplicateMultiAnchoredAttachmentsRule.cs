/*
 * Splits a non-flow element (anything not classified as an event, function or gateway) that is
 * wired to several flow nodes into one copy per flow node, so that each copy sits next to a single
 * anchor. Apply gathers the non-dummy flow nodes into an ID set, then for each other non-dummy
 * element asks BuildAnchorGroups to bucket its non-feedback edges by the flow node at their far
 * end. The group with the most edges stays on the original element. Every other group gets a
 * synthetic clone made through the context, and that group's edges are moved onto the clone with
 * the context's redirect methods.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
/// <summary>
/// Правило 4: Если элемент роли/данных подключён к нескольким якорям, создаём копии
/// Это предотвращает накладывание и создает читаемые визуальные связи.
/// </summary>
public sealed class DuplicateMultiAnchoredAttachmentsRule : IEpcNormalizationRule
{
    public string Name => "Дублирование attachment элементов с множественными якорями";

    /// <summary>
    /// Группа подключений к одному якорю
    /// </summary>
    private class AnchorGroup
    {
        /// <summary>
        /// The flow node at the far end of every edge in this group.
        /// </summary>
        public LayoutNode? Anchor
        {
            get;
            set;
        }
        /// <summary>
        /// Edges whose source is the anchor and whose target is the attachment; Outgoing holds the
        /// reverse direction.
        /// </summary>
        public List<LayoutEdge> Incoming { get; set; } = new List<LayoutEdge>();
        public List<LayoutEdge> Outgoing { get; set; } = new List<LayoutEdge>();

        /// <summary>
        /// Decides which group keeps the original element: the largest total wins.
        /// </summary>
        public int ConnectionCount => Incoming.Count + Outgoing.Count;
    }

    public void Apply(
        EpcNormalizationContext context,
        CancellationToken cancellationToken)
    {
        // Only these non-dummy events, functions and gateways can act as anchors.
        var flowNodes = context.Graph.Nodes
            .Where(n => !n.IsDummy)
            .Where(n =>
            {
                EpcNodeKind kind = EpcNodeClassifier.Classify(n);
                return EpcNodeClassifier.IsEvent(kind) ||
                       EpcNodeClassifier.IsFunction(kind) ||
                       EpcNodeClassifier.IsGateway(kind);
            })
            .ToList();

        if (flowNodes.Count == 0)
            return;

        // IDs are compared case-insensitively here, so IDs that differ only in case count as one
        // anchor.
        HashSet<string> flowSet = new HashSet<string>(flowNodes.Select(n => n.Id), StringComparer.OrdinalIgnoreCase);

        // Проходим по всем non-flow элементам (organization-unit, data, roles)
        var attachments = context.Graph.Nodes
            .Where(n => !n.IsDummy && !flowSet.Contains(n.Id))
            .Where(n =>
            {
                EpcNodeKind kind = EpcNodeClassifier.Classify(n);
                return !EpcNodeClassifier.IsEvent(kind) &&
                       !EpcNodeClassifier.IsFunction(kind) &&
                       !EpcNodeClassifier.IsGateway(kind);
            })
            .ToList();

        context.Log($"Анализируем {attachments.Count} attachment элементов на предмет множественных якорей");

        foreach (LayoutNode attachment in attachments)
        {
            // Checked once per attachment, so cancellation can stop the rule partway, after some
            // clones have already been made.
            cancellationToken.ThrowIfCancellationRequested();

            // Группируем все рёбра этого attachment по их anchor'ам
            List<AnchorGroup> groups = BuildAnchorGroups(attachment, flowSet);

            // Если к элементу подключены рёбра к разным якорям - нужно дублирование
            if (groups.Count > 1)
            {
                context.Log($"Attachment '{attachment.Label}' ({attachment.BpmnElementType}) подключён к {groups.Count} якорям - создаём копии");

                // Первую группу оставляем к оригиналу, остальные получают копии
                List<AnchorGroup> sortedGroups = groups.OrderByDescending(g => g.ConnectionCount).ToList();
                // For example, two edges to function F and one edge from event E give F a count of
                // 2 and E a count of 1, so F stays on the original and E gets a clone.
                AnchorGroup primaryGroup = sortedGroups[0];

                for (int i = 1; i < sortedGroups.Count; i++)
                {
                    AnchorGroup anchorGroup = sortedGroups[i];

                    // Создаём клон для этой группы
                    string cloneLabel = attachment.Label ?? "";
                    // The clone takes the original's classified kind, and a null label becomes an
                    // empty string.
                    LayoutNode clone = context.CreateSyntheticNode(
                        EpcNodeClassifier.Classify(attachment),
                        cloneLabel);

                    // Копируем properties
                    clone.BpmnElementType = attachment.BpmnElementType;
                    clone.Type = attachment.Type;
                    clone.Width = attachment.Width;
                    clone.Height = attachment.Height;
                    // The clone starts at the original's coordinates.
                    clone.X = attachment.X;
                    clone.Y = attachment.Y;

                    // Переназначаем рёбра из этой группы на новый clone
                    foreach (LayoutEdge incomingEdge in anchorGroup.Incoming.ToList())
                    {
                        // Only edges in this group move to the clone. Edges to dummies, to other
                        // attachments, and feedback edges are not grouped, so they stay on the
                        // original.
                        context.RedirectEdgeTarget(incomingEdge, clone);
                    }

                    foreach (LayoutEdge outgoingEdge in anchorGroup.Outgoing.ToList())
                    {
                        context.RedirectEdgeSource(outgoingEdge, clone);
                    }

                    context.Log($"Создан клон '{cloneLabel}' ({clone.Id}) для якоря '{anchorGroup.Anchor?.Label}'");
                }
            }
        }
    }

    /// <summary>
    /// Группирует входящие и исходящие рёбра attachment по их якорям
    /// </summary>
    private List<AnchorGroup> BuildAnchorGroups(
        LayoutNode attachment,
        HashSet<string> flowSet)
    {
        // Keyed by anchor ID, so incoming and outgoing edges to the same flow node fall into one
        // group rather than two.
        Dictionary<string, AnchorGroup> groups = new Dictionary<string, AnchorGroup>(StringComparer.OrdinalIgnoreCase);

        // Входящие рёбра: source → attachment
        foreach (LayoutEdge edge in attachment.IncomingEdges
            .Where(e => !e.IsFeedback && !e.Source.IsDummy && flowSet.Contains(e.Source.Id)))
        {
            if (!groups.TryGetValue(edge.Source.Id, out AnchorGroup? group))
            {
                group = new AnchorGroup { Anchor = edge.Source };
                groups[edge.Source.Id] = group;
            }
            group.Incoming.Add(edge);
        }

        // Исходящие рёбра: attachment → target
        foreach (LayoutEdge edge in attachment.OutgoingEdges
            .Where(e => !e.IsFeedback && !e.Target.IsDummy && flowSet.Contains(e.Target.Id)))
        {
            if (!groups.TryGetValue(edge.Target.Id, out AnchorGroup? group))
            {
                group = new AnchorGroup { Anchor = edge.Target };
                groups[edge.Target.Id] = group;
            }
            group.Outgoing.Add(edge);
        }

        return groups.Values.ToList();
    }
}
