using System.Diagnostics.CodeAnalysis;
using FluentValidation;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     DTO reprezentuje request pre spustenie schvaľovacieho procesu.
/// </summary>
public sealed class StartApprovalRequestDto
{
	/// <summary>
	///     Identifikátor procesu.
	/// </summary>
	public Guid ProcessId { get; set; }
	
	/// <summary>
	/// Verzia procesu.
	/// </summary>
	public int ProcessVersion { get; set; }
	
	/// <summary>
	///     Identifikátor šablóny pre schvaľovanie.
	/// </summary>
	public Guid ApprovalTemplateId { get; set; }
	
	/// <summary>
	///     Komentár spustenia schvaľovania.
	/// </summary>
	public string? Comment { get; set; }
	
	/// <summary>
	///     Identifikátor pôvodného návrhu ak schvaľujeme pobočkový návrh.
	/// </summary>
    public Guid? BranchId { get; set; }

    /// <summary>
    ///     Upravená šablóna - null ak šablóna nebola upravená.
    /// </summary>
    public EditedApprovalTemplateDto? EditedTemplate { get; set; }
}

/// <summary>
///     Validuje StartApprovalRequestDto.
/// </summary>
[ExcludeFromCodeCoverage]
public class StartApprovalRequestDtoValidator : AbstractValidator<StartApprovalRequestDto>
{
	/// <summary>
	///     Constructor.
	/// </summary>
	public StartApprovalRequestDtoValidator()
	{
		RuleFor(x => x.ProcessId).NotNull();
		// NotEmpty rejects the default Guid, so a template id is required even when EditedTemplate
		// is also sent.
		RuleFor(x => x.ApprovalTemplateId).NotEmpty();
		// Comment is declared nullable, but null fails here; an empty string passes, and more than
		// 1000 characters fails.
		RuleFor(x => x.Comment).NotNull().MaximumLength(1000);
	}
}
