/*
 * Maps domain dataset relationships to RelationshipStructureDto lists, one per relationship,
 * keeping their order. Each parent and child field becomes a DataSetFieldDto with its own
 * properties. The four collection arguments are passed as empty, and every result is marked
 * DataSetType.Real.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Extensions.DataSet;
public static class DataSetRelationshipExtensions
{
    public static List<RelationshipStructureDto> ConvertRelationshipModelToDtos(this List<DataSetRelationship> relationships)
    {
        // A null list returns null, while an empty list returns an empty list.
        if (relationships == null) return null;
        // AllowedValues stays null when the source is null. Otherwise it is copied to an array.
        // Both field lists are built with the same argument order.
        return relationships.Select(x => new RelationshipStructureDto(x.Id, x.RelationDatasetId, null, null,x.ParentDataSetId, x.ParentFields.Select(v => new DataSetFieldDto(v.Id, v.Name, v.Alias, v.DataType, v.IsRequired, v.IsUnique, v.IsPrimaryKey, v.DefaultValue, v.IsMain, v.DisplayOrder, v. IsForeignKey, v.IsPartOfCompositeForeignKey, v.IsPartOfCompositePrimaryKey, v.IsTemplateField, v.AllowedValues?.ToArray(),v.DatasetIdForCompositeForeignKey,v.FieldIdForCompositeForeignKey, [], [], [], [], true, null   )).ToList(), x.ChildDataSetId, x.ChildFields.Select(v => new DataSetFieldDto(v.Id, v.Name, v.Alias, v.DataType, v.IsRequired, v.IsUnique, v.IsPrimaryKey, v.DefaultValue, v.IsMain, v.DisplayOrder,v. IsForeignKey, v.IsPartOfCompositeForeignKey, v.IsPartOfCompositePrimaryKey, v.IsTemplateField,  v.AllowedValues?.ToArray(), v.DatasetIdForCompositeForeignKey, v.FieldIdForCompositeForeignKey, [], [], [], [], true, null  )).ToList(),  x.RelationshipType, DataSetType.Real)).ToList();
    }

}
