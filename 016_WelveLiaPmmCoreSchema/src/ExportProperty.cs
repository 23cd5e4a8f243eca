/*
 * Describes one exported property for XML and JSON output: a display name, an internal name, a
 * scalar value, and optional lists of file, catalog and org-structure values. Nested records hold
 * the items of those lists. XmlSerializer takes names from the Xml attributes and leaves out
 * members whose value equals their DefaultValue. OrgStructValue gives XML an array copy of its
 * selected entities.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Swashbuckle.AspNetCore.Annotations;
namespace WelveLia.PmmCore.Schema;

public record ExportProperty
{
    /// <summary>
    /// Each new instance gets a fresh GUID unless an initializer sets one.
    /// </summary>
    public Guid PropertyId { get; init; } = Guid.NewGuid();

    [XmlAttribute("name")]
    [SwaggerSchema("Название свойства")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// The internal name is hidden from JSON and is written only to XML as inner_name.
    /// </summary>
    [JsonIgnore]
    [DefaultValue("")]
    [XmlAttribute("inner_name")]
    public string? Name { get; set; }

    [DefaultValue("")]
    [XmlAttribute("value")]
    [SwaggerSchema("Значение свойства")]
    public string? Value { get; set; }

    /// <summary>
    /// With XmlElement on a list, each item is written as its own repeated files element, with no
    /// wrapper element.
    /// </summary>
    [DefaultValue(null)]
    [XmlElement("files")]
    public List<FileEntity>? FileEntities { get; set; }

    [DefaultValue(null)]
    [XmlElement("catalogs")]
    public List<CatalogValue>? CatalogValues { get; set; }

    [DefaultValue(null)]
    [XmlElement("org_structs")]
    public List<OrgStructValue>? OrgStructValues { get; set; }

    /// <summary>
    /// A null list counts as empty. For example, Value "" with an empty FileEntities list and null
    /// other lists gives true, while a single catalog item gives false.
    /// </summary>
    public bool IsEmpty => Value is null or "" && !(FileEntities?.Count > 0) && !(CatalogValues?.Count > 0) && !(OrgStructValues?.Count > 0);

    public record CatalogValue
    {
        [XmlAttribute("row_id")]
        public required string RowId { get; init; }

        [XmlAttribute("data_set_id")]
        public required Guid DataSetId { get; init; }

        [XmlElement("add_field")]
        public CatalogField AdditionalField { get; init; }

        [XmlElement("main_field")]
        public required CatalogField MainField { get; init; }
    }

    public record CatalogField
    {
        [DefaultValue(null)]
        [XmlAttribute("value")]
        public string Value { get; init; }

        [DefaultValue(null)]
        [XmlAttribute("base_type_id")]
        public string BaseTypeId { get; init; }

        [DefaultValue("")]
        [XmlAttribute("base_type_name")]
        public string BaseTypeName { get; init; }

        [XmlAttribute("alias")]
        public required string Alias { get; init; }
    }

    public record OrgStructValue
    {
        [XmlAttribute("main_value")]
        public required string MainValue { get; init; }

        [XmlElement("add_value")]
        public required string[] AdditionalValue { get; init; }

        /// <summary>
        /// Skipped by XML because KeyValuePair has read-only Key and Value; XmlSelectedEntity
        /// carries these pairs instead.
        /// </summary>
        [XmlIgnore]
        public List<KeyValuePair<Guid, string>> SelectedEntity { get; init; }

        [DefaultValue(null)]
        [XmlAttribute("business_role_id")]
        public string SelectedBusinessRoleId { get; init; }

        [XmlElement("selected_value")]
        public EntityPair[] XmlSelectedEntity
        {
            // A null list reads as an empty array, and a null array on init becomes an empty list,
            // so neither direction yields null.
            get => SelectedEntity?.Select(e => new EntityPair { Key = e.Key, Value = e.Value })
                    .ToArray()
                ?? [];
            init => SelectedEntity = value?
                    .Select(e => new KeyValuePair<Guid, string>(e.Key, e.Value))
                    .ToList()
                ?? [];
        }
        public record EntityPair
        {
            [XmlAttribute("key")]
            public Guid Key { get; init; }
            [XmlAttribute("value")]
            public string Value { get; init; }
        }
    }

    public record FileEntity
    {
        [DefaultValue("")]
        [XmlAttribute("alias")]
        public string Alias { get; init; }

        [XmlAttribute("file_id")]
        public required Guid Id { get; init; }

        [XmlAttribute("file_name")]
        public required string FileName { get; init; }

        [XmlAttribute("file_ext")]
        public required string Extension { get; init; }
    }
}
