/*
 * Converts stored control parameters to user-facing processing settings and back, where support is
 * a percent and the pause is in minutes instead of a fraction and seconds. FromStored parses flat
 * JSON and then maps it through FromControls. ApplyTo runs Validate first, so invalid settings are
 * never written. On success it returns a copy of the given controls with three fields replaced.
 */
using WelveLia.TaskMining.Orchestration;
using System.Text.Json.Serialization;

namespace WelveLia.TaskMining.Read.Dtos;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProcessingParametersDto(
    double? OperationSupportPercent,
    int ProcessSupportDays,
    double MaxPauseMinutes)
{
    /// <summary>
    /// A stored support of 0 becomes a null percent, and 0.05 becomes 5. A pause of 90 seconds
    /// becomes 1.5 minutes.
    /// </summary>
    public static ProcessingParametersDto FromControls(ControlParams controls) =>
        new(
            controls.MinePatternsMinSupport != 0
                ? controls.MinePatternsMinSupport * 100
                : null,
            controls.EpisodesMinSupport,
            controls.EpisodesGTimeSeconds / 60d);

    public static ProcessingParametersDto? FromStored(string json)
    {
        try
        {
            var controls = ControlParams.FromFlatJson(json);
            return controls is null ? null : FromControls(controls);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Only Newtonsoft JSON errors are turned into null; any other exception propagates.
            return null;
        }
    }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (OperationSupportPercent is { } percent &&
            (!double.IsFinite(percent) || percent <= 0 || percent >= 100))
        {
            errors.Add("invalid_operation_support");
        }

        if (ProcessSupportDays < 2)
        {
            errors.Add("invalid_process_support");
        }

        // These bounds keep the pause between one second and int.MaxValue seconds once it is
        // multiplied by 60 in ApplyTo.
        if (!double.IsFinite(MaxPauseMinutes) ||
            MaxPauseMinutes < 1d / 60 ||
            MaxPauseMinutes > int.MaxValue / 60d)
        {
            errors.Add("invalid_max_pause");
        }

        return errors;
    }

    public ControlParams ApplyTo(ControlParams controls)
    {
        if (Validate().Count != 0)
        {
            throw new ArgumentException("Проверьте параметры обработки.");
        }

        // A null percent maps back to 0, mirroring FromControls. A pause of 1.5 minutes becomes 90
        // seconds, and halves round away from zero.
        return controls with
        {
            MinePatternsMinSupport = (OperationSupportPercent ?? 0) / 100,
            EpisodesMinSupport = ProcessSupportDays,
            EpisodesGTimeSeconds = checked((int)Math.Round(
                MaxPauseMinutes * 60,
                MidpointRounding.AwayFromZero)),
        };
    }
}
