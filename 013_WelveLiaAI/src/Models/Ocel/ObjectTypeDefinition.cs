using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;


namespace WelveLia.AI.Models.Ocel;

/// <summary>
/// One analyst-defined business object type in a <see cref="BusinessProcess"/>. Interchangeable
/// with the UiPath Process Mining ODE <c>ObjectType</c> / <c>IDExtractionAPI</c> ETL job JSON.
/// Never written by ingestion.
/// </summary>
public sealed class ObjectTypeDefinition : IAuditableEntity
{
    /// <summary>
    /// The key is generated on construction, so a new instance has its identity before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessProcessId { get; set; }
    /// <summary>
    /// This stays null until EF Core loads it or the caller assigns it; null! only silences the
    /// nullable warning.
    /// </summary>
    public BusinessProcess BusinessProcess { get; set; } = null!;

    /// <summary>e.g. "Order", "Case", "Invoice" — owns the related events.</summary>
    public string TypeName { get; set; } = string.Empty;
    public string SourceSystem { get; set; } = string.Empty;
    /// <summary>
    /// New types are ManuallyDefined unless the creator sets another category.
    /// </summary>
    public ObjectTypeCategory Category { get; set; } = ObjectTypeCategory.ManuallyDefined;

    /// <summary>Full IDExtractionAPI ETL job fragment: <c>{"rules":[...]}</c>. Interchangeable with UiPath.</summary>
    public string IdExtractionJson { get; set; } = "{}";

    /// <summary>
    /// Defaults to an empty JSON object, so a new instance holds parseable JSON rather than an
    /// empty string.
    /// </summary>
    public string AttributeSchemaJson { get; set; } = "{}";

    /// <summary>Optional staging attribute used to classify the object's state; null if stateless.</summary>
    public string? StateAttribute { get; set; }

    /// <summary>ODE <c>is_identifier</c> on the <c>case:concept:name</c> ObjectType – at most one per business process.</summary>
    public bool IsCaseIdentifier { get; set; }

    /// <summary>UI business-capability group; omitted from the type sidebar when out of scope.</summary>
    public bool IsInScope { get; set; } = true;

    /// <summary>Optional row cap for expensive analyses.</summary>
    public int? MaxInstances { get; set; }

    /// <summary>
    /// Optional row filters mirroring the ODE <c>ObjectType.attribute_filters</c>
    /// (<c>list[dict[str, AttributeFilter]]</c>): an outer OR of inner AND blocks. Empty means "use
    /// every staging row for this object". <see cref="IdExtractionJson"/> stays the lineage source of
    /// truth; this is the product's own filter surface, also stored in the ETL job.
    /// </summary>
    public string AttributeFiltersJson { get; set; } = "[]";

    /// <summary>
    /// Soft cross-reference into the unified <c>IntentMaps</c> table (UiPath subtype).
    /// No FK / DB constraint – mirrors <see cref="BusinessProcess.SubtypeReferenceId"/>.
    /// </summary>
    public Guid? IntentMapId { get; set; }
    public DateTime? IntentMapGeneratedAt { get; set; }
    public bool IntentMapIsDraft { get; set; }

    /// <summary>Non-null owner; Admin manages all.</summary>
    public Guid OwnerUserId { get; set; }

    /// <summary>
    /// Both stamps use UTC and are read separately at construction, so on a new instance they can
    /// differ by a few ticks.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Guid? UpdatedByUserId { get; set; }
}
