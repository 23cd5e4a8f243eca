/*
 * Reads an SAP GUI simple container that is laid out as a table into a DataTable. GetTable walks
 * the direct children in order. Labels with text become column names, and nested simple containers
 * become rows, which GetRow fills by position from their own label children.
 */
using System.Data;
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiSimpleContainerElement : SapGuiVComponentElement
{
    private readonly GuiSimpleContainer _simpleContainer;

    public SapGuiSimpleContainerElement(GuiSimpleContainer element) : base(element)
    {
        _simpleContainer = element;
    }

    public DataTable GetTable()
    {
        var table = new DataTable();
        var guiComponents = _simpleContainer.Children;

        for (var i = 0; i < guiComponents.Count; i++)
        {
            var child = guiComponents.Item(i);

            if (child is GuiLabel label)
            {
                var sapLabel = new SapGuiLableElement(label);
                if (!string.IsNullOrEmpty(sapLabel.Text))
                    table.Columns.Add(sapLabel.Text);
            }
            else if (child is GuiSimpleContainer container)
            {
                var sapContainer = new SapGuiSimpleContainerElement(container);
                var row = table.NewRow();

                // Header labels must come before the row containers, because a row can only fill
                // columns that already exist.
                GetRow(sapContainer, row);

                table.Rows.Add(row);
            }
        }

        return table;
    }

    public void GetRow(SapGuiSimpleContainerElement sapGuiSimpleContainer, DataRow dataRow)
    {
        var guiComponents = sapGuiSimpleContainer.GetSapElement().Children;
        var cell = 0;
        // Cells fill columns from index 0 in label order, so a row with more labels than the table
        // has columns makes the DataRow indexer throw. Non-label children are skipped and take no
        // column.
        for (var i = 0; i < guiComponents.Count; i++)
        {
            var child = guiComponents.Item(i);

            if (child is GuiLabel label)
            {
                var sapLabel = new SapGuiLableElement(label);
                dataRow[cell++] = sapLabel.Text;
            }
        }
    }

    private GuiSimpleContainer GetSapElement()
    {
        return _simpleContainer;
    }
}
