using FluentValidation;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.DTOs.DataSets;

public class CheckReferenceKeyValueExistDto
{
    /// <summary>
    /// Ссылочный ключ (идентификатор поля, ссылка на таблицу fileds)
    /// </summary>
    public required Guid FieldId { get; set; }

    /// <summary>
    /// Значение, существование которого нужно проверить
    /// </summary>
    public required object Value { get; set; }

    /// <summary>
    /// Тип набора данных (справочник или таблица)
    /// </summary>
    public required DataSetType DataSetType { get; set; }
}

public class CreateCheckReferenceKeyExistDataSetValidator : AbstractValidator<CheckReferenceKeyValueExistDto>
{
    public CreateCheckReferenceKeyExistDataSetValidator()
    {
        // NotEmpty rejects Guid.Empty.
        RuleFor(x => x.FieldId)
            .NotEmpty();
        // Rejects null, blank strings and empty collections, and DataSetType gets no rule beyond
        // being required.
        RuleFor(x => x.Value)
            .NotEmpty();

    }
}
