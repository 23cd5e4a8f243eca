/*
 * Numbered level of the process tree with a display name. It links the notations, notation
 * elements and node templates tied to that level, and is marked as a cached resource.
 */
using WelveLia.Domain.Common.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class LevelSetting : ICachedResource
{
    [Key]
    public int Id { get; set; }

    public int LevelNumber { get; set; }

    public string Name { get; set; }

    public virtual List<Notation> Notations { get; set; }

    public virtual List<NotationElement> NotationElements { get; set; }

    public virtual List<NodeTemplate> Templates { get; set; }
}
