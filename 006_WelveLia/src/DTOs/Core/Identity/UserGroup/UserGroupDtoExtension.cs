using WelveLia.SerializationTypes;
using WelveLia.Shared.Interfaces.Common;

namespace WelveLia.DTOs.Core.Identity.UserGroup;

/// <summary>
/// Extensions for UserGroup-related DTO.
/// </summary>
public static class UserGroupDtoExtension
{
    /// <summary>
    /// Compares same DTO objects for a list of changed parameters.
    /// </summary>
    /// <param name="thisDto">DTO to compare.</param>
    /// <param name="compareDto">DTO you want to compare with.</param>
    /// <returns>List of changed parameters.</returns>
    public static IEnumerable<IChangedParameter> ShowDifferenceWithDto(this UserGroupDto thisDto, UserGroupDto compareDto)
    {
        var changedParams = new List<ChangedParameterRecord>();

        // Each entry gets the field name, then this DTO's value, then the compared DTO's value.
        if (thisDto.Id != compareDto.Id)
            changedParams.Add(new(nameof(thisDto.Id), thisDto.Id.ToString(), compareDto.Id.ToString()));

        // The comparison is ordinal and case-sensitive. A null name and an empty name count as a
        // change, yet both are recorded as an empty string.
        if (thisDto.Name != compareDto.Name)
            changedParams.Add(new(nameof(thisDto.Name), thisDto.Name ?? string.Empty, compareDto.Name ?? string.Empty));

        if (thisDto.Description != compareDto.Description)
            changedParams.Add(new(nameof(thisDto.Description), thisDto.Description ?? string.Empty, compareDto.Description ?? string.Empty));

        if (thisDto.ActiveDirectorySid != compareDto.ActiveDirectorySid)
            changedParams.Add(new(nameof(thisDto.ActiveDirectorySid), thisDto.ActiveDirectorySid ?? string.Empty, compareDto.ActiveDirectorySid ?? string.Empty));

        // Returns an empty list, never null, when nothing differs.
        return changedParams;
    }
}
