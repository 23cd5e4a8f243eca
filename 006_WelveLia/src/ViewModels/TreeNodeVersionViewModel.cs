/*
 * Describes one node version: Guid, version, deleted flag and optional date.
 */
using System;

namespace WelveLia.ViewModels;

public class TreeNodeVersionViewModel
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime? Date { get; set; }
}
