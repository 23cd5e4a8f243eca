/*
 * Defines FluentValidation validators for create and update regulation template requests, plus a
 * record for an exported DOCX file. Both validators share one set of static rules for name,
 * description and content. Each constructor passes a RuleFor builder and the localizer to these
 * helpers, so both request types get the same checks and the same localized messages.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http;

namespace WelveLia.InputModels.RegulationTemplates;

/// <summary>
/// Holds the generated DOCX bytes and file name, plus an optional warning that is null when there
/// is none.
/// </summary>
public sealed record RegulationExportResult(byte[] DocxBytes, string FileName, string? Warning = null);

internal static class RegulationTemplateRules
{
    public const int NameMinLength = 3;
    public const int NameMaxLength = 2000;
    public const int DescriptionMaxLength = 1000;

    /// <summary>
    /// The checks run in order: not empty (this also rejects whitespace), at least 3 characters
    /// after trimming, and at most 2000 characters without trimming. The name != null guard stops
    /// the Must check from throwing when NotEmpty has already failed. For example, "  ab  " fails
    /// the minimum because it is 2 characters once trimmed.
    /// </summary>
    public static void TemplateName<T>(IRuleBuilder<T, string> rule, IStringLocalizer<SharedResource> localizer) =>
        rule.NotEmpty()
            .WithMessage(localizer["Введите название шаблона"])
            .Must(name => name != null && !(name.Trim().Length < NameMinLength))
            .WithMessage(localizer["Минимум {0} символа", NameMinLength])
            .MaximumLength(NameMaxLength)
            .WithMessage(localizer["Максимум {0} символов", NameMaxLength]);

    /// <summary>
    /// Only caps the length, so an empty or null description passes.
    /// </summary>
    public static void Description<T>(IRuleBuilder<T, string> rule, IStringLocalizer<SharedResource> localizer) =>
        rule.MaximumLength(DescriptionMaxLength)
            .WithMessage(localizer["Максимум {0} символов", DescriptionMaxLength]);

    public static void Content<T>(IRuleBuilder<T, string> rule, IStringLocalizer<SharedResource> localizer) =>
        rule.NotEmpty()
            .WithMessage(localizer["Тело шаблона не может быть пустым"]);

}

/// <summary>
/// Validates <see cref="CreateRegulationTemplateRequest"/>.
/// </summary>
public sealed class CreateRegulationTemplateRequestValidator : AbstractValidator<CreateRegulationTemplateRequest>
{
    public CreateRegulationTemplateRequestValidator(IStringLocalizer<SharedResource> localizer)
    {
        RegulationTemplateRules.TemplateName(RuleFor(request => request.Name), localizer);
        RegulationTemplateRules.Description(RuleFor(request => request.Description), localizer);
        RegulationTemplateRules.Content(RuleFor(request => request.Content), localizer);
    }
}

/// <summary>
/// Validates <see cref="UpdateRegulationTemplateRequest"/>.
/// </summary>
public sealed class UpdateRegulationTemplateRequestValidator : AbstractValidator<UpdateRegulationTemplateRequest>
{
    public UpdateRegulationTemplateRequestValidator(IStringLocalizer<SharedResource> localizer)
    {
        RegulationTemplateRules.TemplateName(RuleFor(request => request.Name), localizer);
        RegulationTemplateRules.Description(RuleFor(request => request.Description), localizer);
        RegulationTemplateRules.Content(RuleFor(request => request.Content), localizer);
    }
}
