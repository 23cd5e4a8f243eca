/*
 * Carries a composite key as string-keyed values, with a validator that only checks the dictionary
 * itself.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public class CheckIsUniqueCompositePrimaryKeyValueDto
{
    public required Dictionary<string, object> CompositeKey { get; set; }
}

public class CreateCheckReferenceKeyExistRelationTableRequestValidator : AbstractValidator<CheckIsUniqueCompositePrimaryKeyValueDto>
{
    public CreateCheckReferenceKeyExistRelationTableRequestValidator()
    {
        // NotEmpty rejects a null or zero-entry dictionary; the entry values are never inspected.
        RuleFor(x => x.CompositeKey)
            .NotEmpty();

    }
}
