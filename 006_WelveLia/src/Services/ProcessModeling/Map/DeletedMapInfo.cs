/*
 * Plain data record for a deleted map: its id, title, deletion time and deleting user.
 */
using System;

namespace WelveLia.Services.ProcessModeling.Map;

public class DeletedMapInfo
{
    public Guid MapId { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime DeletedOn { get; set; }
    public Guid DeletedBy { get; set; }  // user Id
}
