/*
 * XML-serializable record for a review comment on a process version, holding author, resolver,
 * resolve state, targeted nodes and connectors, reply parent, section, author roles and approval
 * action data. All scalar members are XML attributes. The edit time is held in EditDate and
 * reaches XML only through the EditDateString proxy.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema;

public record ExportComment
{
    [XmlAttribute("Id")]
    public Guid Id { get; set; }

    [XmlAttribute("UserId")]
    public Guid UserId { get; set; }

    [XmlAttribute("Date")]
    public DateTime Date { get; set; }

    [XmlAttribute("ResolverId")]
    public string? ResolverId { get; set; }

    [XmlAttribute("ResolveDate")]
    public DateTime ResolveDate { get; set; }

    [XmlAttribute("IsResolved")]
    public bool IsResolved { get; set; }

    [XmlAttribute("Text")]
    public string? Text { get; set; }

    [XmlAttribute("ProcessId")]
    public Guid ProcessId { get; set; }

    [XmlAttribute("ProcessVersion")]
    public int ProcessVersion { get; set; }

    [XmlAttribute("ToNodeIds")]
    public List<string> ToNodeIds { get; set; }

    [XmlAttribute("ToConnectorsIds")]
    public List<string> ToConnectorsIds { get; set; }

    [XmlAttribute("IsReply")]
    public bool IsReply { get; set; }

    [XmlAttribute("ParentId")]
    public string? ParentId { get; set; }

    /// <summary>
    /// XmlSerializer cannot map a nullable DateTime to an attribute, so this string property stands
    /// in for EditDate in XML.
    /// </summary>
    [XmlAttribute("EditDate")]
    public string? EditDateString
    {
        // Writes the round-trip "o" format in the invariant culture, and gives null when EditDate
        // is null, so the attribute is left out.
        get => EditDate?.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        // A null or empty attribute reads back as no edit date. Otherwise a value without an
        // offset is taken as UTC, and one with an offset is converted to UTC. For example, a time
        // marked +03:00 is stored three hours earlier.
        set => EditDate = string.IsNullOrEmpty(value)
            ? null
            : DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal);
    }

    [XmlAttribute("Section")]
    public CommentSection Section { get; set; }

    [XmlAttribute("AuthorRoles")]
    public CommentAuthorRole AuthorRoles { get; set; }

    [XmlAttribute("ApprovalActionType")]
    public string? ApprovalActionType { get; set; }

    [XmlAttribute("ApprovalActionPayloadJson")]
    public string? ApprovalActionPayloadJson { get; set; }

    /// <summary>
    /// Ignored by XML so that only the string proxy is serialized.
    /// </summary>
    [XmlIgnore]
    public DateTime? EditDate { get; set; }
}
