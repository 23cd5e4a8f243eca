namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Numbering starts at 1, so 0 matches no relationship kind.
/// </summary>
public enum ModelRelationshipType
{
    OneToOne = 1,
    OneToMany = 2,
    ManyToOne = 3,
    ManyToMany = 4,
    // A link through a relation data set.
    Relation = ManyToMany,
    // A key shown through bound fields of the referenced data set (one row, many referrers).
    Lookup = OneToMany
}
