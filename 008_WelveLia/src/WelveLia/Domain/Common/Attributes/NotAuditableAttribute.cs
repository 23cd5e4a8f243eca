namespace WelveLia.Domain.Common.Attributes;

/// <summary>
/// Attribute for entity fields that represent auditing data.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class NotAuditableAttribute : Attribute
{
}
