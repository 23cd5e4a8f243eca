using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.Core.Settings.Entity;
/// <summary>
/// Class for saving the environment settings.
/// </summary>
[GlobalEntity]
public class Setting : BaseEntity<Guid> {
    public int Key { get; set; }

    /// <summary>
    /// Value is always a string, so callers convert it to the setting's type.
    /// </summary>
    public string Value { get; set; }
}
