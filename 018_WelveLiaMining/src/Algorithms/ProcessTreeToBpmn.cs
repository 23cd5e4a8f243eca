using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Преобразует блочное (структурированное) дерево процесса в ориентированный бизнес-граф BPMN,
/// который UI можно отрисовать как обычную схему. Каждый блочный оператор раскладывается так:
///
/// - последовательность: действия идут по порядку, между соседними вставляется исключающий шлюз;
/// - исключающий выбор (XOR): исключающий шлюз (разделение) -> ветви -> исключающий шлюз (соединение);
/// - параллельность (AND): параллельный шлюз -> ветви -> параллельный шлюз;
/// - цикл (петля): first(do) -> последующий блок (redo) -> first(do) или выход.
///
/// Чистый и детерминированный: для одного и того же дерева всегда возвращается один и тот же граф,
/// и новые зависимости не добавляются — результат всего лишь другое представление той же модели.
/// </summary>
public sealed class ProcessTreeToBpmn
{
    public BpmnGraph Convert(ProcessTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);

        var builder = new GraphBuilder();
        var start = builder.AddNode(BpmnNodeType.StartEvent);
        // Start and end are created first, so they always get ids n_0 and n_1.
        var end = builder.AddNode(BpmnNodeType.EndEvent);
        builder.Append(tree, start, end);

        return builder.Build();
    }

    private sealed class GraphBuilder
    {
        private readonly List<BpmnGraphNode> _nodes = new();
        private readonly List<BpmnGraphFlow> _flows = new();
        private int _nextNodeIndex;

        public string AddNode(BpmnNodeType type, string label = "")
        {
            // Ids count up inside one builder, and Convert uses a new builder each time, so the
            // same tree always gets the same ids.
            var id = $"n_{_nextNodeIndex++}";
            _nodes.Add(new BpmnGraphNode(id, type, label));
            return id;
        }

        // Добавляет подфрагмент, содержащий `tree`, между `sourceId` и `targetId`.
        public void Append(ProcessTree tree, string sourceId, string targetId)
        {
            switch (tree)
            {
                case ActivityLeaf leaf:
                    var taskId = AddNode(BpmnNodeType.Task, leaf.ActivityName);
                    _flows.Add(new BpmnGraphFlow(sourceId, taskId));
                    _flows.Add(new BpmnGraphFlow(taskId, targetId));
                    break;

                case SilentLeaf:
                    // A silent step adds no node, only a direct flow.
                    _flows.Add(new BpmnGraphFlow(sourceId, targetId));
                    break;

                case ProcessTreeOperatorNode operatorNode:
                    AppendOperator(operatorNode, sourceId, targetId);
                    break;

                default:
                    throw new NotSupportedException("Неизвестный узел дерева процесса: " + tree.GetType().Name);
            }
        }

        public BpmnGraph Build() => new(_nodes, _flows);

        private void AppendOperator(ProcessTreeOperatorNode node, string sourceId, string targetId)
        {
            switch (node.Operator)
            {
                case ProcessTreeOperator.Sequence:
                    AppendSequence(node.Children, sourceId, targetId);
                    break;

                case ProcessTreeOperator.ExclusiveChoice:
                    AppendBranching(node.Children, sourceId, targetId, BpmnNodeType.ExclusiveGateway);
                    break;

                case ProcessTreeOperator.Parallel:
                    AppendBranching(node.Children, sourceId, targetId, BpmnNodeType.ParallelGateway);
                    break;

                case ProcessTreeOperator.Loop:
                    AppendLoop(node.Children, sourceId, targetId);
                    break;

                default:
                    throw new NotSupportedException($"Неизвестный оператор дерева: {node.Operator}");
            }
        }

        private void AppendSequence(
            IReadOnlyList<ProcessTree> children,
            string sourceId,
            string targetId)
        {
            var currentSource = sourceId;
            for (var i = 0; i < children.Count; i++)
            {
                // The last child connects straight to the target, so n children create n-1
                // gateways. With no children, no flow is added and source and target stay
                // unconnected.
                if (i == children.Count - 1)
                {
                    Append(children[i], currentSource, targetId);
                    break;
                }

                // This gateway has one incoming and one outgoing flow. It only joins consecutive
                // steps so that each child has its own source and target.
                var gateway = AddNode(BpmnNodeType.ExclusiveGateway);
                Append(children[i], currentSource, gateway);
                currentSource = gateway;
            }
        }

        private void AppendBranching(
            IReadOnlyList<ProcessTree> children,
            string sourceId,
            string targetId,
            BpmnNodeType gatewayType)
        {
            // Split and join share one gateway type. Every child becomes one branch between them.
            // With no children, no flow runs from split to join.
            var split = AddNode(gatewayType);
            var join = AddNode(gatewayType);
            _flows.Add(new BpmnGraphFlow(sourceId, split));
            _flows.Add(new BpmnGraphFlow(join, targetId));

            foreach (var child in children)
            {
                Append(child, split, join);
            }
        }

        private void AppendLoop(IReadOnlyList<ProcessTree> children, string sourceId, string targetId)
        {
            // Requires at least one child. For loop(A, B) the graph is source -> entry -> A ->
            // exit -> target, plus exit -> B -> entry.
            var entry = AddNode(BpmnNodeType.ExclusiveGateway);
            var exit = AddNode(BpmnNodeType.ExclusiveGateway);
            _flows.Add(new BpmnGraphFlow(sourceId, entry));

            // Тело (первый дочерний узел) исполняется до ветвления выход/повтор.
            Append(children[0], entry, exit);
            // This flow is the only way out of the loop. The redo flows below run back into entry
            // and close the cycle.
            _flows.Add(new BpmnGraphFlow(exit, targetId));

            // Каждый последующий дочерний узел — альтернативный «повтор».
            for (var i = 1; i < children.Count; i++)
            {
                Append(children[i], exit, entry);
            }
        }
    }
}
