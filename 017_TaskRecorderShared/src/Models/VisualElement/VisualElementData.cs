/*
 * Describes a visual element interaction: the element's XPath, the cursor position, the event type
 * and the key pressed. Only XPath carries DataMember, so a data contract serializer writes only
 * that.
 */
using System.Runtime.Serialization;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models.VisualElement;

#region XPath actualize

[Serializable]
[DataContract]
public class VisualElementData(string xpath) : IVisualElementData
{
    /// <summary>
    /// The parameterless constructor is for serializers and leaves XPath null.
    /// </summary>
    public VisualElementData() : this(null) { }

    [DataMember]
    public string XPath { get; set; } = xpath;

    public CursorPositionInfo CursorPositionInfo { get; set; }

    public EventType? EventType { get; set; }

    public string KeyPressedValue { get; set; }

    public bool IsCtrlModified { get; set; }
}

#endregion
