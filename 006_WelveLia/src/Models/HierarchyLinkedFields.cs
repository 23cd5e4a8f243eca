/*
 * Holds the id field and parent field descriptors, each with its integer position.
 */
using WelveLia.Application.DTOs.ProcessModeling.Directories;

namespace WelveLia.Models;

public class HierarchyLinkedFields
{
    public DynamicFieldFullDTO IdFieldFull;
    public DynamicFieldFullDTO ParentFieldFull;

    public int IdFieldPosition;
    public int ParentFieldPosition;
}
