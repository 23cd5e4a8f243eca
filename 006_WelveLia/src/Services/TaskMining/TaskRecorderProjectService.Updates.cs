using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Threading;
using WelveLia.InputModels;
using WelveLia.Domain.Common.Enums;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    /// <summary>
    /// Обновляет настройки обнаружения процессов для существующего проекта
    /// </summary>
    /// <param name="request">DTO с обновляемыми настройками</param>
    /// <param name="cToken">Токен отмены асинхронной операции</param>
    /// <exception cref="NotFoundException">Если проект не найден</exception>
    /// <exception cref="ConflictException">Если имя проекта не уникально</exception>
    public async Task UpdateProcessSearchSettingsAsync(
        Guid projectId,
        SaveProjectSearchSettingsRequest request,
        CancellationToken cToken)
    {
        // 1. Проверка существования проекта
        var project = await _applicationDbContext.TaskRecorderProjects
            .Include(x => x.SearchSettings)
            .ThenInclude(x => x.EventMask)
            .FirstOrDefaultAsync(x => x.Id == projectId, cToken);
        if (project == null)
        {
            // The localized template gets the id as its single format argument.
            throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));
        }

        // 2. Проверка уникальности имени
        var isUnique = await IsProjectNameUniqueAsync(request.ProjectName, projectId, cToken);
        if (!isUnique)
        {
            throw new ConflictException(string.Format(_localizer["ProjectWithNameAlreadyExists"], request.ProjectName));
        }

        // This runs before any field is overwritten, so it still sees the stored values next to
        // the requested ones. Moved below the assignments, it would only see the new values.
        var changeDescription = BuildSearchSettingsAuditMessage(project, request);

        // 3. Обновление данных
        project.Name = request.ProjectName; // имя проекта

        // These navigations are filled only because of the Include/ThenInclude in the query above.
        // Removing them leaves SearchSettings and EventMask unloaded.
        var searchSettings = project.SearchSettings;
        searchSettings.EnabledAutoUpdate = request.AutoUpdate; // авто-обновление
        searchSettings.MinDurationSeconds = request.DurationMin; // мин. длительность процесса
        searchSettings.MaxDurationSeconds = request.DurationMax; // макс. длительность процесса
        searchSettings.MinEventsLength = request.EventsCountMin; // мин. количество событий в процессе
        searchSettings.MaxEventsLength = request.EventsCountMax; // макс. количество событий в процессе
        searchSettings.MaxGapEventsLength = request.SkipEventsMax; // макс. количество пропусков событий
        searchSettings.ProcessNames = request.Applications; // название активных приложений
        searchSettings.SimilarityThreshold = request.CompliancePercentage; // порог соответствия похожих процессов

        // маска события для определения сигна - начало, или конец процесса
        searchSettings.EventMask.EventType = request.EventMaskSetting.EventType;
        searchSettings.EventMask.ProcessName = request.EventMaskSetting.ProcessName;
        searchSettings.EventMask.WindowTitle = request.EventMaskSetting.WindowTitle;
        searchSettings.EventMask.ControlType = request.EventMaskSetting.ControlType;
        searchSettings.EventMask.ControlContent = request.EventMaskSetting.ControlContent;

        // 4. Сохранение
        await _applicationDbContext.SaveChangesAsync(cToken);

        // The audit entry is written only after SaveChangesAsync returns. If the save throws,
        // nothing is logged, and the payload carries the name that was saved.
        await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(ProcessSearchSettings),
            ResourceId = projectId.ToString(),
            Message = changeDescription,
            Payload = new { ProjectName = project.Name }
        }, cToken);

        // 5. Уведомление администратора
        var adminUser = await _userService.GetAdminUser();
        // With no admin user, or an admin Id that is not a Guid, the notification is skipped
        // without an error. The settings are already saved at this point.
        if (adminUser != null && Guid.TryParse(adminUser.Id, out var adminUserId))
        {
            await _notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = NotificationType.TaskMining,
                Title = $"Изменены настройки поиска процесса в проекте \"{project.Name}\"",
                ToUsers = new[] { adminUserId },
            });
        }
    }

    /// <summary>
    /// Редактирует существующий проект рекордера (обновляет только имя проекта)
    /// </summary>
    /// <param name="projectRequest">Запрос с новыми данными проекта</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Обновленный проект</returns>
    /// <exception cref="NotFoundException">Если проект не найден</exception>
    /// <exception cref="ConflictException">Если новое имя проекта не уникально</exception>
    public async Task<TaskRecorderProject> UpdateProjectAsync(CreateTaskRecorderProjectRequest projectRequest, CancellationToken cToken)
    {
        // Only the project row is loaded here. Search settings and the event mask are neither read
        // nor changed by this method.
        var project = await _applicationDbContext.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == projectRequest.Id, cToken);
        if (project == null)
        {
            throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectRequest.Id));
        }

        // Проверяем уникальность нового имени
        var isUnique = await IsProjectNameUniqueAsync(projectRequest.Name, project.Id, cToken);
        if (!isUnique)
        {
            throw new ConflictException(string.Format(_localizer["ProjectWithNameAlreadyExists"], projectRequest.Name));
        }

        project.Name = projectRequest.Name;
        // The entity is already tracked from the query above. Update marks every column as
        // modified, so the save writes all of them, not only Name.
        _applicationDbContext.TaskRecorderProjects.Update(project);
        await _applicationDbContext.SaveChangesAsync(cToken);

        await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(TaskRecorderProject),
            ResourceId = project.Id.ToString(),
            Message = "Updating project data",
            Payload = new { ProjectName = project.Name }
        }, cToken);

        // This is the tracked instance, already holding the saved name.
        return project;
    }
}
