/*
 * Holds the property states of one map element, identified by its id and element type, as an
 * immutable record for map export.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Services.ProcessModeling.Map.Export;

public record ElementProperties {
    public required Guid ElementId {
        get;
        init;
    }

    public required PropertyElementType ElementType {
        get;
        init;
    }

    /// <summary>
    /// Init-only, so the reference cannot change after construction, but the record stores the
    /// given collection as is rather than copying it.
    /// </summary>
    public required IReadOnlyCollection<PropertyStateBase> Properties {
        get;
        init;
    }
}
