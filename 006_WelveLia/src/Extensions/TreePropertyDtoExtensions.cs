/*
 * Converts a tree property DTO into an org-structure property DTO.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;


namespace WelveLia.Extensions;

public static class TreePropertyDtoExtensions
{
	public static OrgStructurePropertyDto MapToPropertyDto(this TreePropertyDto treePropertyDto)
	{
		// A null Name becomes an empty string; the other values pass through as they are.
		return new OrgStructurePropertyDto(treePropertyDto.Name ?? "", treePropertyDto.AdditionalNames, treePropertyDto.SelectedEntity);
	}
}
