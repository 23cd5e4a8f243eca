using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Enums;
using Xunit;

namespace WelveLia.Tests.Domain;

public class MatrixRecordBuilderTests
{
    private static NodeState Node(string label, string? role) => new(Guid.NewGuid(), 0, 0, "task", 10, 10,
        Label: label, Properties: role is null ? null : [new NodePropertyState { PropertyTemplateId = 7, Value = role }]);

    [Fact]
    public void Nodes_become_cells_under_their_row_and_column_and_nodes_without_a_cell_value_are_left_out()
    {
        var matrix = new Matrix { RowPropertyTemplateId = 7, ColumnSystemProperty = SystemPropertyKind.ElementName, CellSystemProperty = SystemPropertyKind.ElementName };
        var nodes = new[] { Node("Check", "Clerk"), Node("Approve", "Boss"), Node("", "Clerk") };

        var records = MatrixRecordBuilder.Build(matrix, nodes, false, (template, value) => value.ToUpperInvariant());
        var grid = MatrixGridBuilder.Build(MatrixResolutionResult.FromRecords(records));

        Assert.Equal(["BOSS", "CLERK"], grid.RowValues);
        Assert.Equal(2, grid.Cells.Count);
        Assert.Equal("Check", Assert.Single(grid.Cells.Single(c => c.RowValue == "CLERK").Blocks).CellValue);
    }
}
