/*
 * CRUD operation kinds numbered 0 to 3 in create, read, update, delete order.
 */
namespace WelveLia.Domain.Common.Enums;

public enum TypeResponseOperation
{
    Create = 0,
    Read = 1,
    Update = 2,
    Delete = 3,
}
