/*
 * Holds a serializable record of a ChromiumElement: the owning browser's identifier and the tab,
 * element and frame ids. The DataMember names set the stored key names, so those keys stay the
 * same even if the private fields are renamed. ToObject first rebuilds the browser from its nested
 * identifier, then creates a new element that points at the same ids.
 */
using System.Runtime.Serialization;

namespace TaskRecorder.Core.Models;

[DataContract]
public sealed class ChromiumElementIdentifier : ISerializableIdentifier<ChromiumElement>, ISerializableIdentifier
{
    /// <summary>
    /// The browser is stored as its own identifier rather than as a live object, so it can be
    /// restored separately.
    /// </summary>
    [DataMember(Name = "BrowserIdentifier")]
    private readonly ISerializableIdentifier<ChromiumBrowser> _browserIdentifier;

    [DataMember(Name = "TabId")]
    private readonly int _tabId;

    [DataMember(Name = "ElementId")]
    private readonly long _elementId;

    [DataMember(Name = "FrameId")]
    private readonly long _frameId;

    public ISerializableIdentifier<ChromiumBrowser> BrowserIdentifier
    {
        get => _browserIdentifier;
    }

    public ChromiumElementIdentifier(ISerializableIdentifier<ChromiumBrowser> browserIdentifier,
        int tabId, long elementId, long frameId)
    {
        _browserIdentifier = browserIdentifier;
        _tabId = tabId;
        _elementId = elementId;
        _frameId = frameId;
    }

    public ChromiumElement ToObject()
    {
        // Calls ToObject on the browser identifier each time, so every call yields a new element
        // object.
        return new ChromiumElement(_browserIdentifier.ToObject(), _tabId, _elementId, _frameId);
    }

    object ISerializableIdentifier.ToObject()
    {
        return ToObject();
    }
}
