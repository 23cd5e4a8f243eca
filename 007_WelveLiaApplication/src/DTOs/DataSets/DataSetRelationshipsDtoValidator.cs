/*
 * Requires only a non-empty Id, so Guid.Empty fails; the relationship lists are not checked.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetRelationshipsDtoValidator : AbstractValidator<DataSetRelationshipsDto>
{
    public DataSetRelationshipsDtoValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Идентификатор должен быть заполнен.");
    }
}
