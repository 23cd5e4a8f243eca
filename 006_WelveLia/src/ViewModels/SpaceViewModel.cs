/*
 * Describes a space by Guid and version, with its name and favorite flag.
 */
using System;

namespace WelveLia.ViewModels;

public class SpaceViewModel
{
    public Guid SpaceId { get; set; }

    public int Version { get; set; }

    public string Name { get; set; }

    public bool IsFavorite { get; set; }
}
