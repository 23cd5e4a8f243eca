/*
 * Defines the command objects sent to a browser-side handler: each concrete class fixes a function
 * name and adds its own arguments, and AbstractFunction turns the object into a JSON string with
 * Newtonsoft.Json. Every command carries the name of the pipe it is meant for, a tab id (0 by
 * default) and a timeout in milliseconds, all set through the shared primary constructor. Clone
 * copies a command for another pipe without touching the original. Boolean recorder flags are
 * written as strings through a hidden text property, and frame and element ids are 64-bit numbers.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace TaskRecorder.Core.Models;

#region AbstractFunction
/// <summary>
/// Base of every command; the three constructor parameters are captured into property initializers
/// once, so subclasses only pass them through.
/// </summary>
public abstract class AbstractFunction(string pipeName, int tabId = 0, int timeoutMs = 0)
{
    /// <summary>
    /// Each subclass returns a fixed string, serialized as "function"; it is the only thing in the
    /// JSON that tells one command type from another, so editing the string changes what is sent,
    /// while renaming the class does not.
    /// </summary>
    [JsonProperty("function")] public abstract string Function {get;}
    [JsonProperty("tabId")] public int TabId {get; set;} = tabId;
    /// <summary>
    /// Has no JsonProperty attribute, yet under Newtonsoft's default opt-out rules it is still
    /// written, as "PipeName"; when it is null it is written as null.
    /// </summary>
    public string? PipeName {get; set;} = pipeName;
    /// <summary>
    /// Get-only, so it can be set only through the constructor; it is serialized under its own name
    /// "TimeoutMs", apart from the "timeout_ms" fields some subclasses add.
    /// </summary>
    public int TimeoutMs {get;} = timeoutMs;
    /// <summary>
    /// Serializes the runtime type, so subclass fields such as url or frameId are written along
    /// with the base ones.
    /// </summary>
    public string ToJsonString()
    {
        return JsonConvert.SerializeObject(this);
    }
    /// <summary>
    /// Returns a shallow copy carrying every field of the runtime subclass, including the get-only
    /// TimeoutMs, with only the pipe name changed; the source object keeps its own pipe name, and
    /// null is accepted as the new name.
    /// </summary>
    public AbstractFunction Clone(string? newPipename)
    {
        // MemberwiseClone keeps the concrete type, so the cast to the base always succeeds and the
        // result can be cast back to the subclass.
        var clone = (AbstractFunction) MemberwiseClone();
        clone.PipeName = newPipename;
        return clone;
    }
}
#endregion

#region HelperFunctions
public class PingFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "ping";
}

public class CheckVersionFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "checkVersion";
}
#endregion

#region EventCatcher
public class StartEventCatcherFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "startEventCatcher";
    /// <summary>
    /// Kept out of the JSON so that the flag is sent only once, in text form, through
    /// CalledFromRecorderText.
    /// </summary>
    [JsonIgnore]
    public bool CalledFromRecorder {get; set;}
    /// <summary>
    /// Hidden from IntelliSense; it exists for the serializer, which writes "True" or "False" from
    /// bool.ToString and reads the value back through bool.Parse.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [JsonProperty("calledFromRecorder")]
    public string CalledFromRecorderText
    {
        get => CalledFromRecorder.ToString();
        // bool.Parse ignores case and surrounding whitespace but throws on null or any other text,
        // so deserializing "yes" fails instead of yielding false.
        set => CalledFromRecorder = bool.Parse(value);
    }
}

/// <summary>
/// Same recorder-flag handling as StartEventCatcherFunction, under its own function name.
/// </summary>
public class StopEventCatcherFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "stopEventCatcher";
    [JsonIgnore]
    public bool CalledFromRecorder {get; set;}
    [EditorBrowsable(EditorBrowsableState.Never)]
    [JsonProperty("calledFromRecorder")]
    public string CalledFromRecorderText
    {
        get => CalledFromRecorder.ToString();
        set => CalledFromRecorder = bool.Parse(value);
    }
}

public class CheckForEventFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "checkForEvent";
    /// <summary>
    /// A plain bool, so unlike the recorder flag it is written as JSON true or false.
    /// </summary>
    [JsonProperty("lCtrlPressed")]
    public bool LCtrlPressed {get; set;}
}
#endregion

#region (Browser-)Window functions
public class CreateWindowFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "createWindow";
}

public class GetActiveInfoFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getActiveInfo";
}
#endregion

#region Tab-Navigation functions
public class GetUrlFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getURL";
}

public class NavigateFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "navigate";
    [JsonProperty("url")]
    public string? Url {get; set;}
}

public class CheckUrlFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "checkUrl";
}

public class GoBackFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "goBack";
}

public class GoForwardFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "goForward";
}

public class RefreshPageFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "refreshPage";
}

public class WaitLoadFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "waitLoad";
    /// <summary>
    /// Frame ids here and in later commands are 64-bit; the default 0 is sent when no frame is set.
    /// </summary>
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
}

public class WaitAllFramesFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "waitAllFrames";
    /// <summary>
    /// Its own wait limit under "timeout_ms"; it is independent of the base TimeoutMs, and both
    /// appear in the JSON.
    /// </summary>
    [JsonProperty("timeout_ms")]
    public int WaitTimeout {get; set;}
}

public class CloseFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "close";
}
#endregion

#region page functions
public class ExecuteJsCodeFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "executeJSCode";
    /// <summary>
    /// The script text is sent as a JSON string; Newtonsoft escapes quotes and newlines, so the
    /// code needs no escaping beforehand.
    /// </summary>
    [JsonProperty("code")]
    public string? JsCode {get; set;}
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
}

public class GetHtmlFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getHTML";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
}

/// <summary>
/// Sealed, unlike most commands here, so it cannot be derived from further.
/// </summary>
public sealed class GetFramesHtmlFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getFramesHtml";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
}
#endregion

#region tab/element finder functions
public class FindElementFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "findElement";
    /// <summary>
    /// Path and SearchBy default to null and are then sent as JSON null.
    /// </summary>
    [JsonProperty("path")]
    public string? Path {get; set;}
    [JsonProperty("searchBy")]
    public string? SearchBy {get; set;}
    /// <summary>
    /// Search limit in milliseconds sent as "timeout_ms", separate from the base TimeoutMs.
    /// </summary>
    [JsonProperty("timeout_ms")]
    public int SearchTimeout {get; set;}
}

/// <summary>
/// Same arguments as FindElementFunction; only the function name differs.
/// </summary>
public class FindElementsFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "findElements";
    [JsonProperty("path")]
    public string? Path {get; set;}
    [JsonProperty("searchBy")]
    public string? SearchBy {get; set;}
    [JsonProperty("timeout_ms")]
    public int SearchTimeout {get; set;}
}

public class GetTabIdByTabHeaderFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getTabIdByTabHeader";
    [JsonProperty("tabHeader")]
    public string? TabHeader {get; set;}
}

/// <summary>
/// Takes no arguments beyond the base pipe name, tab id and timeout.
/// </summary>
public class CreateTabFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "tab_createTab";
}

public sealed class GetTabIdByTabUrlFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "getTabIdByTabUrl";
    [JsonProperty("tabUrl")]
    public string? TabUrl {get; set;}
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    [JsonProperty("exactMatch")]
    public bool ExactMatch {get; set;}
}

public class TabGetActiveTabsFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "tab_getActiveTabs";
}
#endregion

#region element functions
/// <summary>
/// Element commands address an element by frame id and element id together; both default to 0 when
/// not set.
/// </summary>
public class ElementGetTextFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_getText";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
}

public class ElementGetPropertyFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_getProperty";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
    [JsonProperty("propertyName")]
    public string? PropertyName {get; set;}
}

public class ElementSelectOptionFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_selectOption";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
}

public class ElementGetChildElementsFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_getChildElements";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
}

public class ElementAllFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_all";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
}

public class ElementCustomFunction(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "element_custom_function";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
    /// <summary>
    /// Sent as "elementFunction" alongside the element address; null when unset.
    /// </summary>
    [JsonProperty("elementFunction")]
    public string? ElementFunction {get; set;}
}

/// <summary>
/// Named without the Function suffix, unlike the others, but built the same way; its wire name is
/// "get_screen_position".
/// </summary>
public class ElementGetScreenPosition(string pipeName, int tabId = 0, int timeoutMs = 0) : AbstractFunction(pipeName, tabId, timeoutMs)
{
    public override string Function => "get_screen_position";
    [JsonProperty("frameId")]
    public long FrameId {get; set;}
    [JsonProperty("elementId")]
    public long ElementId {get; set;}
}
#endregion
