/*
 * Collects user account fields from a form and checks them in two ways: data annotations limit
 * username characters, require email and password, check the email format and require
 * ConfirmPassword to match Password, and Validate adds localized errors. Validate resolves
 * IStringLocalizer<SharedResource> from the validation context and reports an empty Email and a
 * missing role list against those member names. AllRolesList and AllGroupsDictionary carry no
 * validation attributes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels;

public class InputModelRequest : IValidatableObject
{
    [Display(Name = "InputModel_Id")]
    public string Id { get; set; }

    [Display(Name = "InputModel_UserName")]
    [RegularExpression("^[a-zA-Z0-9-\\._@+]*$", ErrorMessage = "UsernameRegularExpressionErrorMessage")]
    public string UserName { get; set; }

    [Required]
    [EmailAddress]
    [Display(Name = "InputModel_Email")]
    public string Email { get; set; }

    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Password")]
    public string Password { get; set; }

    [DataType(DataType.Password)]
    [Display(Name = "InputModel_ConfirmPassword")]
    [Compare("Password", ErrorMessage = "ConfirmPasswordErrorMessage")]
    public string ConfirmPassword { get; set; }

    [DataType(DataType.Password)]
    [Display(Name = "InputModel_OldPassword")]
    public string OldPassword { get; set; }

    [Display(Name = "Password_Change_Required")]
    public bool PasswordChangeRequired { get; set; }

    [Display(Name = "InputModel_UserRoles")]
    public List<string> UserRoles { get; set; }

    [Display(Name = "InputModel_UserGroups")]
    public List<int> UserGroups { get; set; }

    public List<string> AllRolesList { get; set; }
    public Dictionary<int, string> AllGroupsDictionary { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        var errors = new List<ValidationResult>();

        // Resolved from the validation context's services, so validation needs this localizer to
        // be registered.
        var localizer = validationContext.GetService<IStringLocalizer<SharedResource>>();

        // Null and empty both count as missing; a whitespace-only Email is not caught here.
        if (string.IsNullOrEmpty(Email))
        {
            errors.Add(new ValidationResult(localizer["UsernameRequiredErrorMessage"], new[] { nameof(Email) }));
        }

        // A null list and an empty list are both rejected, so at least one role is required.
        if (UserRoles == null || UserRoles.Count == 0)
        {
            errors.Add(new ValidationResult(localizer["RoleRequiredErrorMessage"], new[] { nameof(UserRoles) }));
        }

        // An empty list means this method adds no errors.
        return errors;
    }
}
