/*
 * Recursive tree shape: each node holds a Guid, version, nullable parent id and version, a type
 * string and a list of child nodes of the same type.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ViewModels;

public class TreeNodeVirtualViewModel
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public Guid? ParentId { get; set; }

    public int? ParentVersion { get; set; }

    public string Type { get; set; }

    public List<TreeNodeVirtualViewModel> Children { get; set; }
}
