/*
 * Helpers for audit code that inspects EF Core change-tracker property entries: one decides
 * whether a property is audited, the other whether its model metadata marks it as the entity-id
 * key.
 */
using System.Reflection;
using WelveLia.Domain.Common.Attributes;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace WelveLia.Common.Extensions;

internal static class AuditExtensions
{
    public const string EntityId = "AuditableIdKeyAttribute";

    internal static bool IsAuditable(this PropertyEntry propertyEntry)
    {
        var type = propertyEntry.EntityEntry.Entity.GetType();
        // A property with no CLR counterpart on the runtime type, such as a shadow property, gives
        // null here and therefore counts as auditable.
        var property = type.GetProperty(propertyEntry.Metadata.Name);

        var notAuditable = property != null && Attribute.IsDefined(property, typeof(NotAuditableAttribute));

        return !notAuditable;
    }
    
    internal static bool IsEntityIdKey(this PropertyEntry propertyEntry)
    {
        // The key flag comes from a model annotation named by EntityId, and a present annotation's
        // value is cast to bool.
        var annotation = propertyEntry.Metadata.FindAnnotation(EntityId);

        return annotation != null && (bool)annotation.Value!;
    }
}
