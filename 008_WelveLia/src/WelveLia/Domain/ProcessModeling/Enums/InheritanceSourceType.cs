/*
 * Sources of inheritance with explicit values: Pool is 1, Association is 2.
 */
namespace WelveLia.Domain.ProcessModeling.Enums;

public enum InheritanceSourceType
{
    Pool = 1,
    Association = 2
}
