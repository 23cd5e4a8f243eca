/*
 * Turns data set fields into DTOs and into qualified "data set.field" names, and pairs child
 * fields with parent fields so a join can be described. SanitizeDataSetField and BuildField both
 * build the name by sanitizing the data set name and the field name and joining them with a dot.
 * BuildJoinFields produces JoinFieldSpecification pairs of the form (parent, child) by trying
 * three rules in order: composite foreign key ids on the child fields, then on the parent fields,
 * then position. The methods share no state.
 */
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Shared.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Application.Extensions.DataSet
{
    public static class DataSetFieldExtensions
    {
        /// <summary>
        /// The DTO name is the sanitized data set name passed in, a dot, then the sanitized field
        /// name. Relationship collections are converted with the same helper in each direction.
        /// AllowedValues is copied to a new array, or left null when the field has none.
        /// </summary>
        public static DataSetFieldDto SanitizeDataSetField(this DataSetField field, string dataSetName, BaseType[]? baseTypes = null)
        {
            return new DataSetFieldDto(
                field.Id,
                string.Join('.', NamingHelper.SanitizeName(dataSetName), NamingHelper.SanitizeName(field.Name)),
                field.Alias,
                field.DataType,
                field.IsRequired,
                field.IsUnique,
                field.IsPrimaryKey,
                field.DefaultValue,
                field.IsMain,
                field.DisplayOrder,
                field.IsForeignKey,
                field.IsPartOfCompositeForeignKey,
                field.IsPartOfCompositePrimaryKey,
                field.IsTemplateField,
                field.AllowedValues?.ToArray(),
                field.DatasetIdForCompositeForeignKey,
                field.FieldIdForCompositeForeignKey,
                field.ParentRelationships.ConvertRelationshipModelToDtos(),
                field.ChildRelationships.ConvertRelationshipModelToDtos(),
                field.RelationDatasetParentFieldRelationships.ConvertRelationshipModelToDtos(),
                field.RelationDatasetChildFieldRelationships.ConvertRelationshipModelToDtos(),
                true,
                baseTypes == null ? null : MapDataSetFieldType.MapDataSetFieldTypeToBaseType(field.DataType, baseTypes)?.Id);
        }

        /// <summary>
        /// Builds the same dotted form as the DTO name, but reads the data set name through the
        /// field's DataSet navigation, so that must be loaded. When join is true, "_Join" is
        /// appended after the field name.
        /// </summary>
        public static string BuildField(this DataSetField field, bool join = false)
            => $"{NamingHelper.SanitizeName(field.DataSet.Name)}.{NamingHelper.SanitizeName(field.Name)}{(join ? "_Join" : "")}";

        public static IEnumerable<JoinFieldSpecification> BuildJoinFields(
            this IEnumerable<DataSetField> childFields,
            IEnumerable<DataSetField> parentFields)
        {
            // Both inputs are read into arrays once, because the returned sequences are lazy and
            // each lookup inside them scans these arrays rather than the original sources.
            var childFieldsArr = childFields.ToArray();
            var parentFieldsArr = parentFields.ToArray();

            // Composite FK scenario
            if (childFieldsArr.Any(v => v.FieldIdForCompositeForeignKey.HasValue))
            {
                // Each child names its parent partner by id. First throws when no parent has that
                // id, and because Select is deferred the error appears only when the caller
                // enumerates the result.
                return childFieldsArr.Select(v => new JoinFieldSpecification(
                    parentFieldsArr.First(p => p.Id == v.FieldIdForCompositeForeignKey),
                    v));
            }

            // This is the mirror case: the parent fields carry the id, and each one is matched to
            // the child field with that id.
            if (parentFieldsArr.Any(v => v.FieldIdForCompositeForeignKey.HasValue))
            {
                return parentFieldsArr.Select(v =>
                {
                    var child = childFieldsArr.First(p => p.Id == v.FieldIdForCompositeForeignKey);
                    return new JoinFieldSpecification(v, child);
                });
            }

            // Default 1:1 mapping
            return childFieldsArr.Zip(parentFieldsArr, (child, parent) => new JoinFieldSpecification(parent, child));
        }
    }
}
