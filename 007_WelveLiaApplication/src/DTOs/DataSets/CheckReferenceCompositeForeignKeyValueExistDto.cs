/*
 * Carries a composite foreign key whose existence is to be checked, together with a validator that
 * rejects a null or empty dictionary.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public class CheckReferenceCompositeForeignKeyValueExistDto
{
    /// <summary>
    /// Словарь (ключ: FieldId, Значение: Value)
    /// </summary>
    public required Dictionary<string, object> CompositeKey { get; set; }
}

public class CreateCheckUniqueRelationTableValueRequestValidator : AbstractValidator<CheckReferenceCompositeForeignKeyValueExistDto>
{
    public CreateCheckUniqueRelationTableValueRequestValidator()
    {
        // Entries with null values still pass, because only the dictionary's presence and count
        // are checked.
        RuleFor(x => x.CompositeKey)
            .NotEmpty();
    }
}
