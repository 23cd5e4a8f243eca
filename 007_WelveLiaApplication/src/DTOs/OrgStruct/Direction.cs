using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.OrgStruct;

/// <summary>
/// Направление шага по дереву организационной структуры.
/// </summary>
public enum Direction
{
    /// <summary>
    /// Child is 0, so an unset Direction means Child.
    /// </summary>
    Child,     // по дереву DescendantNode
    Parent,    // по дереву AncestorNode
    Relation,  // по связям OrgStructRelationshipType

    /// <summary>
    /// The older name of Child: the step goes out from a parent to its child.
    /// </summary>
    Outgoing = Child
}
