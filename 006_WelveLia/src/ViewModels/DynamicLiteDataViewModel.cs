/*
 * Describes dynamic table data for a client: the table name, a total row count, field metadata and
 * untyped rows, plus access modifiers and a required flag. Each field entry gives its data and
 * editor type, format, display flags, and optional links to related, bound or requester fields and
 * tables.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels
{
    public class DynamicLiteDataViewModel
    {
        public int TotalCount { get; set; }
        public string TableName { get; set; } = null!;
        public List<DynamicLiteDataFieldViewModel> Fields { get; set; } = [];
        /// <summary>
        /// Rows are typed as object, so their shape comes from whoever fills the list; TotalCount
        /// is set on its own and need not equal Data.Count.
        /// </summary>
        public List<object> Data { get; set; } = [];
        public ResourceModifierViewModel AccessModifiers { get; set; } = null!;
        
        public bool IsRequired { get; init; }
    }

    public class DynamicLiteDataFieldViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = null!;
        public string? Alias { get; set; }
        public string DataType { get; set; } = null!;
        public string EditorType { get; set; } = null!;
        public string Format { get; set; } = null!;

        /// <summary>
        /// Id базового типа. Если Id == null, значит тип производный.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? BaseTypeId { get; init; } = null!;
        /// <summary>
        /// Each of these flags starts false, so a field is not key, unique, required or visible
        /// until the builder sets it.
        /// </summary>
        public bool IsKey { get; set; } = false;
        public bool IsMain { get; init; }
        public bool IsUnique { get; set; } = false;
        public bool IsRequired { get; set; } = false;
        public bool IsVisible { get; set; } = false;
        public bool isReadOnly { get; set; } = false;
        public bool IsAccessDenied { get; set; } = false;
        public string? Priority { get; set; } = null!;
        public string? DefaultValue { get; set; } = null!;
        public Guid? RelatedByField { get; set; }
        public Guid? RelatedByTable { get; set; }
        public Guid? BindedFieldId { get; set; }
        public string? BindedTableName { get; set; }
        public Guid? BindedTableId { get; set; }
        public Guid? RequesterFieldId { get; set; }
        public string? RequesterFieldName { get; set; }
        public string? RequesterFieldAlias { get; set; }
        /// <summary>
        /// Null means no list of allowed values was supplied, which differs from an empty list.
        /// </summary>
        public List<string>? AllowedValues {  get; set; }
    }
}
