/*
 * Kinds of SQL statement the query builders tell apart, from plain DML and DDL to recursive,
 * function, conditional and WITH queries.
 */
namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;

public enum SqlQueryType
{
    Select,
    Insert,
    Update,
    Delete,
    CreateTable,
    AlterTable,
    DropTable,
    Recursive,
    MultiRecursive,
    Function,
    Conditional,
    With,
}
