/*
 * Describes one data set field as a client sends it, checked in two layers: data annotations on
 * single properties and a FluentValidation validator for rules that span several properties. The
 * validator ties the composite foreign key flags together and restricts boolean fields.
 */
using FluentValidation;
using WelveLia.Domain.Common.Attributes;
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Models.Requests.DataSet;

public class DataSetFieldModelRequest
{
    public Guid? Id { get; set; }

    private string _alias;

    [Required(ErrorMessage = "Псевдоним поля обязательно")]
    [StringLength(100, MinimumLength = 1, ErrorMessage = "Псевдоним поля должен содержать от 1 до 100 символов.")]
    public string Alias
    {
        get => _alias;
        // Trimming in the setter means the length attribute checks the trimmed alias, so "  ab  "
        // is stored and validated as "ab"; null stays null and fails Required.
        set => _alias = value?.Trim();
    }

    [Required(ErrorMessage = "Тип данных поля обязателен.")]
    [DataTypeValidation(ErrorMessage = "Неверный формат типа данных.")]
    public string DataType { get; set; }

    public bool IsRequired { get; set; }

    public bool IsUnique { get; set; }

    public string DefaultValue { get; set; }

    /// <summary>
    /// Defaults to 1 when the client omits it.
    /// </summary>
    public int DisplayOrder { get; set; } = 1;

    public bool IsMain { get; set; }

    public bool IsForeignKey { get; set; }

    public bool IsPartOfCompositeForeignKey { get; set; }

    public bool IsTemplateField { get; set; }
    
    public Guid? DatasetIdForCompositeForeignKey { get; set; }
    
    public Guid? FieldIdForCompositeForeignKey { get; set; }

    public string[] AllowedValues { get; set; }
}

public class CreateDataSetFieldModelRequestValidator : AbstractValidator<DataSetFieldModelRequest>
{
    public CreateDataSetFieldModelRequestValidator()
    {
        // A field may be part of a composite foreign key only if it is a foreign key; with
        // IsForeignKey false, IsPartOfCompositeForeignKey must also be false.
        RuleFor(x => x.IsPartOfCompositeForeignKey).Equal(false).When(x => !x.IsForeignKey)
            .WithMessage("IsPartOfCompositeForeignKey cannot be true when IsForeignKey is false.");
        
        When(x => x.IsPartOfCompositeForeignKey, () =>
        {
            // NotEmpty rejects both null and Guid.Empty, so the target data set and the target
            // field must each be given as a non-empty id.
            RuleFor(x => x.DatasetIdForCompositeForeignKey)
                .NotEmpty()
                .WithMessage("DatasetIdForCompositeForeignKey must be provided when IsPartOfCompositeForeignKey is true.");
        
            RuleFor(x => x.FieldIdForCompositeForeignKey)
                .NotEmpty()
                .WithMessage("FieldIdForCompositeForeignKey must be provided when IsPartOfCompositeForeignKey is true.");
        });
        
        // Exact, case-sensitive match; a DataType of "Boolean" does not trigger these two rules.
        When(x => x.DataType == "boolean", () =>
        {
            RuleFor(x => x.IsRequired)
                .Equal(false)
                .WithMessage("When DataType is 'boolean', IsRequired must be false.");

            RuleFor(x => x.IsUnique)
                .Equal(false)
                .WithMessage("When DataType is 'boolean', IsUnique must be false.");
        });
    }
}
