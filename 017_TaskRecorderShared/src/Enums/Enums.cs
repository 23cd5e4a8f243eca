using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace TaskRecorder.Shared.Enums;

public enum LicenseState
{
    NotInitialized,
    NotExist,
    WaitActivation,
    ConnectionError,
    OnlyDarkLicense,
    LicenseDeactivated,
    LicenseRestrictOnlyDark
}

public enum RecordingState
{
    Stopped,
    Started,
    Ended,
    InterruptedConnectionError
}

/// <summary>
/// Same bits as the server's TaskRecorderLicensedMode.
/// </summary>
[Flags]
public enum LicensedMode
{
    None = 0x0,
    Activated = 0x01,
    LightRecorderLicensed = 0x02,
    LightRecorderEnabled = 0x04,
    DarkRecorderLicensed = 0x08,
    DarkRecorderEnabled = 0x10,
    TickModeEnabled = 0x20
}

/// <summary>
/// Same members as the server's TaskRecorderMode. The server's recorder policy names the dark mode "Activity".
/// </summary>
public enum TaskRecorderMode
{
    Dialog,
    [EnumMember(Value = "Activity")] Dark,
    Tick
}

/// <summary>
/// Same members, in the same order, as the server's EventType.
/// </summary>
public enum EventType
{
    LeftClick,
    LeftDblClick,
    RightClick,
    TypeInto,
    FocusChanged,
    MouseWheelUp,
    MouseWheelDown,
    KeyboardShortcut
}

/// <summary>
/// Travels by name: Full and Partial as the server's enum declares them, All and SpecificProcess as
/// its policy builder sends them.
/// </summary>
public enum RestrictionScope
{
    Full = 0,
    Partial,
    All,
    SpecificProcess
}

/// <summary>
/// The setting names the server's policy uses as keys inside a mode.
/// </summary>
public enum EventCategory
{
    RecordMouseActionType,
    RecordScrollActionType,
    Screenshot,
    ElementFrameOnScreenshot,
    KeyboardInput,
    HashKeyboardInput,
    ProcessName,
    ExecutablePath,
    ActiveWindow,
    AppVersion,
    CpuUsage,
    MemoryUsage
}

/// <summary>
/// No member is named by the code yet.
/// </summary>
public enum DataElementType
{
}

/// <summary>
/// Display names are the XPath text that XPathAttribute writes.
/// </summary>
public enum XPathAttributeOperator
{
    [Display(Name = "=")] Equal,
    [Display(Name = "!=")] NotEqual,
    [Display(Name = "contains")] Contains,
    [Display(Name = "not contains")] NotContains
}

/// <summary>
/// Sent as numbers; the web host reads 2 as an instance registering and 4 as a message.
/// </summary>
public enum WebHostMessageType
{
    IntroduceSelf = 2,
    Data = 4
}

/// <summary>
/// No member is named by the code yet; its lower-case name starts the messaging pipe name.
/// </summary>
public enum BrowserType
{
}

public enum BrowserEventType
{
    Click,
    // The messaging host passes the extension's click on as "ClickElement".
    ClickElement = Click
}

public enum ElementSearchBy
{
    XPath
}

[Flags]
public enum ElementSelectorOptions
{
    Default = 0,
    RootOnly = 1
}

public enum WebHostConnectStatus
{
    NotConnected,
    Connecting,
    Connected,
    ErrorConnected
}

/// <summary>
/// Same members as the server's PolicyFilterOperator.
/// </summary>
public enum PolicyFilterOperator
{
    Contains,
    NotContains,
    StartsWith,
    NotStartsWith,
    EndsWith,
    NotEndsWith,
    Equals,
    NotEquals,
    IsEmpty,
    IsNotEmpty
}

/// <summary>
/// MSAA roles of an element, by the names its XPath steps use.
/// </summary>
public enum AccessibleUIItemType
{
    NONE,
    ALERT,
    ANIMATION,
    APPLICATION,
    BORDER,
    CARET,
    CELL,
    CHARACTER,
    CHART,
    CLIENT,
    CLOCK,
    COLUMN,
    COLUMN_HEADER,
    COMBO_BOX,
    CURSOR,
    DIAGRAM,
    DIAL,
    DIALOG,
    DOCUMENT,
    DROP_DOWN_BUTTON_GRID,
    DROP_DOWN_BUTTON_MENU,
    DROP_DOWN_LIST,
    DROP_LIST,
    EDIT,
    EQUATION,
    GRAPHIC,
    GROUPING,
    HELPBALLOON,
    HOT_KEY_FIELD,
    INDICATOR,
    IP_ADDRESS,
    LINK,
    LIST,
    LIST_ITEM,
    MENU_BAR,
    MENU_ITEM,
    MENU_POPUP,
    OUTLINE,
    OUTLINE_BUTTON,
    OUTLINE_ITEM,
    PANE,
    PROGRESS_BAR,
    PROPERTY_PAGE,
    PUSH_BUTTON,
    RADIO_BUTTON,
    ROW,
    ROW_HEADER,
    SCROLL_BAR,
    SEPARATOR_ITEM,
    SIZE_GRIP,
    SLIDER,
    SOUND,
    SPIN_BUTTON,
    SPLIT_BUTTON,
    STATIC_TEXT,
    STATUSBAR,
    TAB,
    TABLE,
    TAB_LIST,
    TITLE_BAR,
    TOGGLE_BUTTON,
    TOOL_BAR,
    TOOL_TIP,
    WHITE_SPACE,
    WINDOW,
}
