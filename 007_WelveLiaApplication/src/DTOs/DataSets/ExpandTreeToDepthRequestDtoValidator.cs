/*
 * Rejects an ExpandTreeToDepthRequest whose Data is null or holds no lists; WithMessage sets the
 * NotEmpty message.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets
{
    public class ExpandTreeToDepthRequestDtoValidator : AbstractValidator<ExpandTreeToDepthRequest>
    {
        public ExpandTreeToDepthRequestDtoValidator()
        {
            RuleFor(x => x.Data).NotNull().NotEmpty().WithMessage("Данные должен быть заполнен.");
        }
    }
}
