/*
 * Audit trail kinds stored as a byte. None, with value 0, is the default.
 */
namespace WelveLia.Infrastructure.Auditing;

public enum TrailType : byte
{
    None = 0,
    Create = 1,
    Update = 2,
    Delete = 3
}
