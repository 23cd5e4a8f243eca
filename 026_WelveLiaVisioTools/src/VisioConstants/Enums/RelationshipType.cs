/*
 * Relationship kinds, numbered to match the integer ExpressionParser reads from DEPENDSON's first
 * argument.
 */
namespace WelveLia.VisioTools.VisioConstants.Enums
{
    public enum RelationshipType
    {
        MemberOfContainer = 1,
        MemberOfList = 2,
        Callout = 3,
    }
}
