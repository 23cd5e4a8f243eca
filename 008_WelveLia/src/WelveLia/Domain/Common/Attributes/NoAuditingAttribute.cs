/*
 * An empty marker attribute that can be applied only to properties.
 */
namespace WelveLia.Domain.Common.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class NoAuditingAttribute : Attribute
{
}
