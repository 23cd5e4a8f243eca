/*
 * One request carrying three tag edits: ids to remove, new names to add, and tags to update.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels.Directory;

public class TagsModelRequest
{
    public List<int> RemoveTagIds { get; set; }
    
    public List<string> TagNamesForAdd { get; set; }
    
    public List<TagViewModel> TagsForUpdate { get; set; }
}
