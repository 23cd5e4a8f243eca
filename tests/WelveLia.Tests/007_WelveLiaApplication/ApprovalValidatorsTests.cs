using FluentValidation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.Application;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Validators.ProcessModeling;
using WelveLia.Shared.Models.Approvals;
using Xunit;

namespace WelveLia.Tests.WelveLiaApplication;

public class ApprovalValidatorsTests
{
    private static readonly IStringLocalizer<ApprovalResource> Localizer = new StringLocalizer<ApprovalResource>(
        new ResourceManagerStringLocalizerFactory(
            Options.Create(new LocalizationOptions { ResourcesPath = "Resources" }), NullLoggerFactory.Instance));

    private static ApprovalStageDtoValidator StageValidator() => new(Localizer, new InlineValidator<ApproverDto>());

    private static ApprovalStageDto Stage(DateTime? end, int? percentage = null, ApprovalSuccessPrinciple principle = ApprovalSuccessPrinciple.AllApprove) => new()
    {
        Order = 1,
        BanChangeApprovers = false,
        StageName = "Stage",
        Approvers = [new ApproverDto { Id = Guid.NewGuid(), Order = 1 }],
        LimitApprovalTime = end.HasValue,
        EndDateTime = end,
        SuccessPrinciple = principle,
        PercentageRequired = percentage,
    };

    private static ApprovalTemplateDto Template(params ApprovalStageDto[] stages) => new()
    {
        TemplateName = "T",
        ApprovalName = "A",
        BanChangeApprovers = false,
        Stages = [.. stages],
    };

    [Fact]
    public void Template_with_an_earlier_deadline_after_a_later_one_fails_even_across_an_untimed_stage()
    {
        var day = DateTime.UtcNow.Date.AddDays(10);
        var result = new ApprovalTemplateDtoValidator(Localizer, StageValidator())
            .Validate(Template(Stage(day.AddHours(10)), Stage(null), Stage(day.AddHours(9))));

        var error = Assert.Single(result.Errors);
        Assert.StartsWith("End date times of stages must be non-decreasing.", error.ErrorMessage);
    }

    [Fact]
    public void Template_with_equal_deadlines_passes_and_one_without_stages_fails_with_the_resource_text()
    {
        var validator = new ApprovalTemplateDtoValidator(Localizer, StageValidator());
        var end = DateTime.UtcNow.AddDays(3);

        Assert.True(validator.Validate(Template(Stage(end), Stage(end))).IsValid);
        Assert.Contains(validator.Validate(Template()).Errors, e => e.ErrorMessage == "At least one stage is required.");
    }

    [Fact]
    public void Percentage_is_checked_only_under_the_percentage_principle()
    {
        var validator = StageValidator();

        Assert.False(validator.Validate(Stage(null, 150, ApprovalSuccessPrinciple.Percentage)).IsValid);
        Assert.True(validator.Validate(Stage(null, 100, ApprovalSuccessPrinciple.Percentage)).IsValid);
        Assert.True(validator.Validate(Stage(null, 150)).IsValid);
    }
}
