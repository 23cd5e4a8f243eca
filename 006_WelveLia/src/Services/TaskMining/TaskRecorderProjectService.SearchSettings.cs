/*
 * Reads and updates a task recorder project's name and process-search settings, including its user
 * event mask. GetProjectSearchSettings projects one project straight into a DTO.
 * UpdateProjectSearchSettings loads the tracked project with its settings and mask, builds a text
 * diff of old against requested values, overwrites the name and settings, and appends an audit
 * entry carrying that diff. The diff must be built before the new values are assigned, since it
 * reads the current values from the same entity.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Audit.Enums;
using Microsoft.Extensions.Localization;
using NLog;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using QLicenseCore;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Claims;
using WelveLia.Resources;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    /// <summary>
    /// Alias over the injected context, used by every query in this region.
    /// </summary>
    private PSDatabaseContext Database => _db;

    #region SearchSettings

    public async Task<ProjectSearchSettingsDto> GetProjectSearchSettings(Guid projectId, CancellationToken cToken = default)
    {
        // Selects straight into the DTO, so only the needed columns are read and no entity is
        // loaded; a missing project yields null and becomes a NotFoundException with the localized
        // message.
        var searchSettings = await Database.TaskRecorderProjects
                .Where(x => x.Id == projectId)
                .Select(x => new ProjectSearchSettingsDto(
                    x.Name,
                    x.SearchSettings.EnabledAutoUpdate,
                    x.SearchSettings.MinDurationSeconds,
                    x.SearchSettings.MaxDurationSeconds,
                    x.SearchSettings.MinEventsLength,
                    x.SearchSettings.MaxEventsLength,
                    x.SearchSettings.MaxGapEventsLength,
                    x.SearchSettings.ProcessNames,
                    x.SearchSettings.SimilarityThreshold,
                    new UserEventMaskDto(
                        x.SearchSettings.EventMask.EventType,
                        x.SearchSettings.EventMask.ProcessName,
                        x.SearchSettings.EventMask.WindowTitle,
                        x.SearchSettings.EventMask.ControlType,
                        x.SearchSettings.EventMask.ControlContent
                    )
                ))
                .FirstOrDefaultAsync(cToken)
            ?? throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));

        return searchSettings;
    }

    public async Task UpdateProjectSearchSettings(Guid projectId, SaveProjectSearchSettingsRequest request, CancellationToken cToken = default)
    {
        // Includes SearchSettings and its EventMask so the audit diff below can read the current
        // values.
        var project = await Database.TaskRecorderProjects
            .Include(x => x.SearchSettings)
            .ThenInclude(x => x.EventMask)
            .FirstOrDefaultAsync(x => x.Id == projectId, cToken)
            ?? throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));

        // Must run before the assignments below; afterwards the entity already holds the request
        // values and every field would compare equal.
        var changes = BuildSearchSettingsAuditMessage(project, request);

        #region Мы проставляем изменения

        project.Name = request.ProjectName;
        // The whole settings object is replaced rather than edited field by field; durations
        // arrive in seconds and are wrapped with TimeSpan.FromSeconds, so 90 becomes one minute
        // thirty seconds.
        project.SearchSettings = new ProcessSearchSettings(
            request.AutoUpdate,
            TimeSpan.FromSeconds(request.DurationMin),
            TimeSpan.FromSeconds(request.DurationMax),
            request.EventsCountMin,
            request.EventsCountMax,
            request.SkipEventsMax,
            request.Applications,
            request.CompliancePercentage,
            new UserEventMaskSetting(
                request.EventMaskSetting.EventType,
                request.EventMaskSetting.ProcessName,
                request.EventMaskSetting.WindowTitle,
                request.EventMaskSetting.ControlType,
                request.EventMaskSetting.ControlContent
            )
        );

        #endregion

        #region Регистрация аудита
        
        
        // The message embeds the local server time and the diff text, for example "[...]
        // UpdateProjectSearchSettings | Название: A → B".
        var logEvent = new TaskRecorderProjectLogEvent(
            $"[{DateTime.Now}] UpdateProjectSearchSettings | {changes}",
            AuditLogType.SearchSettingsChanged,
            null);

        // Added to the tracked project's collection, so the single SaveChangesAsync below stores
        // the audit entry together with the new settings.
        project.Audits.Add(logEvent);

        #endregion

        await Database.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Compares each stored field with its request counterpart and returns the differences joined
    /// with "; ", or the fixed no-changes text when nothing differs.
    /// </summary>
    private static string BuildSearchSettingsAuditMessage(
        TaskRecorderProject project,
        SaveProjectSearchSettingsRequest request)
    {
        var settings = project.SearchSettings;
        var mask = settings.EventMask;
        var changes = new List<string>();

        Track("Название", project.Name, request.ProjectName);
        Track("Автообновление", settings.EnabledAutoUpdate, request.AutoUpdate);
        Track("Длительность min", settings.MinDurationSeconds, request.DurationMin);
        Track("Длительность max", settings.MaxDurationSeconds, request.DurationMax);
        Track("Событий min", settings.MinEventsLength, request.EventsCountMin);
        Track("Событий max", settings.MaxEventsLength, request.EventsCountMax);
        Track("Пропуск событий max", settings.MaxGapEventsLength, request.SkipEventsMax);
        TrackCollection("Приложения", settings.ProcessNames, request.Applications);
        Track("Соответствие эталону (%)", settings.SimilarityThreshold, request.CompliancePercentage);

        Track("Маска: тип события", mask.EventType, request.EventMaskSetting.EventType);
        Track("Маска: приложение", mask.ProcessName, request.EventMaskSetting.ProcessName);
        Track("Маска: заголовок окна", mask.WindowTitle, request.EventMaskSetting.WindowTitle);
        Track("Маска: тип элемента", mask.ControlType, request.EventMaskSetting.ControlType);
        Track("Маска: содержимое", mask.ControlContent, request.EventMaskSetting.ControlContent);

        return changes.Count > 0 ? string.Join("; ", changes) : "Изменений нет";

        void Track<T>(string field, T oldValue, T newValue)
        {
            // Static object.Equals treats two nulls as equal and a single null as a change; for
            // example, Track on 3 and 5 records "Событий min: 3 → 5".
            if (!Equals(oldValue, newValue))
                changes.Add($"{field}: {oldValue} → {newValue}");
        }

        void TrackCollection(string field, string[]? oldValue, string[]? newValue)
        {
            // Null and empty arrays both render as a dash, so switching between them is not
            // logged; element order matters, so ["a","b"] against ["b","a"] counts as a change.
            var oldStr = oldValue is { Length: > 0 } ? string.Join(", ", oldValue) : "—";
            var newStr = newValue is { Length: > 0 } ? string.Join(", ", newValue) : "—";

            if (oldStr != newStr)
                changes.Add($"{field}: [{oldStr}] → [{newStr}]");
        }
    }

    #endregion
}
