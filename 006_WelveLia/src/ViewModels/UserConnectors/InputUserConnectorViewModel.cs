/*
 * Holds a submitted connector whose one settings object mixes LDAP and OpenID fields, and
 * validates its schedule. The validator checks cron settings only for connectors of type "SFTP"
 * that carry them. The expression is tested against a regex built in the constructor, and the time
 * zone against the system's zone list.
 */
using FluentValidation;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.ViewModels.Interfaces;
using System.Text.RegularExpressions;

namespace WelveLia.ViewModels.UserConnectors;

public sealed class InputUserConnectorViewModel : IUserConnectorViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsEnabled { get; set; }
    public string Type { get; set; }
    public InputConnectorSettingViewModel Settings { get; set; }
    public int UsersCount { get; set; }
    public Dictionary<string, string> EntryAttributes { get; set; }
    public CronSettingsRequest CronSettings { get; set; }
}

public class InputUserConnectorViewModelValidator : AbstractValidator<InputUserConnectorViewModel>
{
    private  Regex _cronRegex;
    
    public InputUserConnectorViewModelValidator()
    {
        // Nothing inside runs when CronSettings is null, so a missing schedule is not reported
        // here.
        When(x => x.CronSettings != null && x.Type == "SFTP", ()  =>
        {
            RuleFor(x => x.CronSettings.Expression)
            .NotEmpty();

        // This check depends on the connector's IsEnabled, not CronSettings.IsEnabled. The regex
        // field is assigned later in the constructor, but rules run only at validation time, after
        // it is set.
        RuleFor(x => x.CronSettings.Expression)
            .Must(BeAValidCronExpression)
            .When(x => x.IsEnabled);
        
        RuleFor(x => x.CronSettings.TimeZone)
            .Custom((timeZone, context) =>
            {
                if (timeZone != null && context.InstanceToValidate.IsEnabled)
                {
                    try
                    {
                        // An unknown id throws, and the exception's message becomes the validation
                        // failure.
                        TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                    }
                    catch (Exception error)
                    {
                        context.AddFailure(error.Message);
                    }
                }
            });
        });
        
        _cronRegex = new Regex(
            @"^(?:(@(annually|yearly|monthly|weekly|daily|hourly|reboot))|(@every (\d+(ns|us|µs|ms|s|m|h))+)|((((\d+,)+\d+|(\d+(\/|-)\d+)|\d+|\*(\/\d+)?) ?){5,7}))$");
    }
    
    private bool BeAValidCronExpression(string cronExpression)
    {
        return cronExpression != null && _cronRegex.IsMatch(cronExpression);
    }
}
