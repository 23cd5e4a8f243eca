// Stand-in for sapfewse, the interop assembly of SAP GUI's scripting COM library (no registry
// serves it, and there is no COM here): the interfaces and members the recorder calls.
using System.Collections;

namespace sapfewse;

public interface GuiCollection : IEnumerable { int Count { get; } object Item(object index); }
public interface GuiComponentCollection : IEnumerable { int Count { get; } GuiComponent Item(object index); }

public interface GuiComponent { string Id { get; } string Name { get; } string Type { get; } object Parent { get; } }

public interface GuiVComponent : GuiComponent
{
    int ScreenLeft { get; }
    int ScreenTop { get; }
    int Width { get; }
    int Height { get; }
    bool Changeable { get; }
    string Text { get; }
    string Tooltip { get; }
    void Visualize(bool on, object innerObject = null);
}

public interface GuiVContainer : GuiVComponent { GuiComponentCollection Children { get; } GuiComponent FindById(string id); }

public interface GuiApplication { GuiComponentCollection Connections { get; } }
public interface GuiConnection : GuiVContainer { GuiComponentCollection Sessions { get; } }

public interface GuiSession : GuiVContainer
{
    GuiFrameWindow ActiveWindow { get; }
    GuiCollection FindByPosition(int x, int y);
}

public interface GuiFrameWindow : GuiVContainer { int Handle { get; } }
public interface GuiTabStrip : GuiVContainer { GuiTab SelectedTab { get; } }
public interface GuiTab : GuiVContainer { }
public interface GuiBox : GuiVComponent { }
public interface GuiSimpleContainer : GuiVContainer { }
public interface GuiButton : GuiVComponent { }
public interface GuiLabel : GuiVComponent { }

public interface GuiTextField : GuiVComponent
{
    GuiVComponent LeftLabel { get; }
    GuiVComponent RightLabel { get; }
    string AccText { get; }
}

public interface GuiComboBoxEntry { string Key { get; } string Value { get; } }

public interface GuiComboBox : GuiVComponent
{
    GuiComponentCollection Entries { get; }
    string Key { get; }
    string Value { get; }
}

public interface GuiStatusbar : GuiVComponent
{
    int Handle { get; }
    string MessageType { get; }
    string MessageId { get; }
    string MessageNumber { get; }
}

public interface GuiScrollbar { int Position { get; set; } int Minimum { get; } int Maximum { get; } int PageSize { get; } }

public interface GuiTableControl : GuiVContainer { GuiScrollbar VerticalScrollbar { get; } int VisibleRowCount { get; } }

public interface GuiShell : GuiVContainer { int Handle { get; } string SubType { get; } }
public interface GuiTextedit : GuiShell { }

public interface GuiGridView : GuiShell
{
    int RowCount { get; }
    int ColumnCount { get; }
    int ToolbarButtonCount { get; }
    int FirstVisibleRow { get; set; }
    int VisibleRowCount { get; }
    int CurrentCellRow { get; }
    string CurrentCellColumn { get; }
    object ColumnOrder { get; }
    string GetDisplayedColumnTitle(string column);
    string GetCellValue(int row, string column);
    int GetCellLeft(int row, string column);
    int GetCellTop(int row, string column);
    int GetCellWidth(int row, string column);
    int GetCellHeight(int row, string column);
}

public interface GuiTree : GuiShell
{
    object GetAllNodeKeys();
    object GetColumnNames();
    string GetNodeTextByKey(string key);
    int GetNodeLeft(string key);
    int GetNodeTop(string key);
    int GetNodeWidth(string key);
    int GetNodeHeight(string key);
    string GetItemText(string key, string column);
    int GetItemLeft(string key, string column);
    int GetItemTop(string key, string column);
    int GetItemWidth(string key, string column);
    int GetItemHeight(string key, string column);
}
