using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Неструктурированная область дерева процесса: цикл, который только «повторяет» — первый дочерний
/// узел тихий (ничего не делает), а все остальные — конкретные действия. Такой цикл не кодирует
/// никакой осмысленной стадии(например, редактирование до самого конца), поэтому в модели он
/// эквивалентен простому циклическому переходу и чаще всего сигнализирует о ненадёжном обнаружении.
/// </summary>
public sealed record UnstructuredRegion(string TreePath, IReadOnlyList<string> Activities);

public static class ProcessTreeDiagnostics
{
    public static IReadOnlyList<UnstructuredRegion> FindUnstructuredRegions(ProcessTree tree)
    {
        var regions = new List<UnstructuredRegion>();
        // Paths add the child index at each level, for example "root/0/2" for the third child of
        // the first child.
        Visit(tree, "root", regions);
        return regions;
    }

    private static void Visit(ProcessTree tree, string path, List<UnstructuredRegion> regions)
    {
        if (tree is not ProcessTreeOperatorNode operatorNode)
        {
            return; // листья (активности / тихие шаги) не могут быть неструктурированными сами по себе
        }

        // At least one redo child is required. A redo child that is an operator or a silent step
        // makes the loop structured and sends the search downward.
        if (operatorNode.Operator == ProcessTreeOperator.Loop
            && operatorNode.Children.Count > 1
            && operatorNode.Children[0] is SilentLeaf
            && operatorNode.Children.Skip(1).All(child => child is ActivityLeaf))
        {
            regions.Add(new UnstructuredRegion(path, operatorNode.Activities()));
            // Every child of a matched loop is a leaf, so nothing below it could match.
            return;
        }

        for (var i = 0; i < operatorNode.Children.Count; i++)
        {
            Visit(operatorNode.Children[i], $"{path}/{i}", regions);
        }
    }
}
