/*
 * Request to build a skeleton from at least two datasets linked by at least one relationship, plus
 * an org-structure template and a business-roles flag. The attributes enforce presence and counts,
 * and the validator applies the dataset rules to each element.
 */
using System.ComponentModel.DataAnnotations;
using FluentValidation;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Models.Requests.DataSet.Create;
public class CreateSkeletonRequest
{
	[Required(ErrorMessage = "Список наборов данных обязателен.")]
	[MinLength(2, ErrorMessage = "Необходимо иметь хотя бы два набора данных")]
	public DataSetCreateModelRequest[] Datasets { get; set; }
	[Required(ErrorMessage = "Список связей между наборами данных")]
	[MinLength(1, ErrorMessage = "Необходимо определить хотя бы одну взаимосвязь")]
	public CreateRelationshipRequest[] Relations { get; set; }
    /// <summary>
    /// Being nullable, an omitted template stays null and fails Required instead of defaulting to
    /// the first enum value.
    /// </summary>
    [Required(ErrorMessage = "Укажите тип шаблона")]
    public OrgStructureTemplate? OrgStructureTemplate { get; set; }
    public bool IsBusinessRolesEnabled { get; set; }
}

public class CreateCreateSkeletonRequestValidator : AbstractValidator<CreateSkeletonRequest>
{
    public CreateCreateSkeletonRequestValidator()
    {
        // Relations get no element-level FluentValidation rules in this validator.
        RuleForEach(x => x.Datasets)
            .SetValidator(new CreateDataSetCreateModelRequestValidator());
    }
}
