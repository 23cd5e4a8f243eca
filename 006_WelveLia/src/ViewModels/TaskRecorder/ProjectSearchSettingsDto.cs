/*
 * Immutable positional record of project search settings: min and max bounds on duration and event
 * count, a skip limit, application names, a compliance percentage and an event mask.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskMining.Enums;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ViewModels.TaskRecorder;

public sealed record ProjectSearchSettingsDto(
    string ProjectName,
    bool AutoUpdate,
    long DurationMin,
    long DurationMax,
    int EventsCountMin,
    int EventsCountMax,
    int SkipEventsMax,
    string[] Applications,
    int CompliancePercentage,
    UserEventMaskDto EventMaskSetting);
