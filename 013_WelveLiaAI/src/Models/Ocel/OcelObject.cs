/*
 * Positional record for one object in a business process, with string attributes and creation and
 * update times.
 */
namespace WelveLia.AI.Models.Ocel;

public sealed record OcelObject(
    Guid BusinessProcessId,
    string ObjectId,
    string ObjectType,
    Dictionary<string, string> Attributes,
    DateTime CreatedAt,
    DateTime UpdatedAt);
