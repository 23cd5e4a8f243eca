/*
 * Builds, for one process and one user, the current approval run together with three flags that
 * say whether the process may be edited, whether its level may be changed and whether this user
 * may vote. The public method first checks the approval setting, then loads the running approval,
 * maps it into a details DTO and finally derives the flags from that mapped DTO. Mapping resolves
 * each approver, or a deputy standing in for them, through a caller-supplied dictionary keyed by
 * the string form of user ids. It also gives each approver a decision from its own vote and the
 * vote of the approver before it in the same stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Фасад для выполнения запросов о статусе согласования текущей редакции процесса и получения информации для обработки интерфейсом.
/// </summary>
public class ApprovalProcessQueryFacade : IApprovalProcessQueryFacade
{
    /// <summary>
    /// Supplies the running approval of a process; it is only asked when approval is enabled in
    /// settings.
    /// </summary>
    private readonly IApprovalProcessService _approvalProcessService;

    /// <summary>
    /// Объект сервиса настроек.
    /// </summary>
    private readonly ISettingsService _settingsService;

    /// <param name="settingsService">Объект сервиса настроек.</param>
    /// <param name="approvalProcessService">Сервис запуска процесса согласования, работы с предварительными редакциями и согласованиями.</param>
    public ApprovalProcessQueryFacade(ISettingsService settingsService, IApprovalProcessService approvalProcessService)
    {
        _settingsService = settingsService 
                           ?? throw new ArgumentNullException(nameof(settingsService));
        _approvalProcessService = approvalProcessService 
                                  ?? throw new ArgumentNullException(nameof(approvalProcessService));
    }

    /// <summary>
    /// Получает согласование процесса и параметры доступности действий.
    /// </summary>
    /// <param name="processId">Уникальный идентификатор процесса.</param>
    /// <param name="userId">Уникальный идентификатор пользователя.</param>
    /// <param name="usersDictionary">Словарь используемых пользователей.</param>
    /// <returns>DTO объекта согласования в процесса и параметры доступности действий.</returns>
    public async Task<ApprovalProcessWithAccesesDto> GetApprovalProcessWithAccessAsync(Guid processId, Guid userId,
        Dictionary<string, UserLiteDto> usersDictionary, CancellationToken cancellationToken)
    {
        // With approval turned off, the process can be edited and its level changed, and nobody
        // can approve because there is no run to vote on.
        var isApprovalEnabled = await _settingsService.IsApprovalEnabled(cancellationToken);
        if (!isApprovalEnabled)
        {
            var response = new ApprovalProcessWithAccesesDto
            {
                IsAllowToEdit = true,
                IsAllowToApprove = false,
                IsAllowToChangeLevel = true,
                ApprovalProcess = null
            };

            return response;
        }

        // Approval is on but no run exists for this process: editing is blocked, while changing
        // the level stays allowed.
        var approvalProcess = await _approvalProcessService.GetRunApprovalProcessAsync(processId, cancellationToken);
        if (approvalProcess is null)
        {
            return new ApprovalProcessWithAccesesDto
            {
                IsAllowToEdit = false,
                IsAllowToApprove = false,
                IsAllowToChangeLevel = true,
                ApprovalProcess = null,
            };
        }

        // All three flags are read from the mapped DTO, so they see the same state and stages that
        // the caller receives.
        var approvalProcessDto = MapApprovalProcess(approvalProcess, usersDictionary);

        var isAllowToEdit = IsStatusAllowToEdit(approvalProcessDto);
        var isAllowToChangeLevel = IsStatusAllowToChangeLevel(approvalProcessDto);
        var isAllowToApprove = IsUserAllowedToApprove(approvalProcessDto, userId);

        var approvalProcessWithAccessesDto = new ApprovalProcessWithAccesesDto
        {
            IsAllowToApprove = isAllowToApprove,
            IsAllowToEdit = isAllowToEdit,
            IsAllowToChangeLevel = isAllowToChangeLevel,
            ApprovalProcess = approvalProcessDto
        };

        return approvalProcessWithAccessesDto;
    }

    /// <summary>
    /// Мапинг ApprovalProcessRunDto в ApprovalProcessWithDetailsDto
    /// </summary>
    /// <param name="process">Экземпляр процесса запуска согласования процесса</param>
    /// <param name="usersDictionary">Словарь пользователей, учавствующих в процессе согласованиях</param>
    private ApprovalProcessWithDetailsDto MapApprovalProcess(ApprovalProcessRunDto process,
        Dictionary<string, UserLiteDto> usersDictionary)
    {
        // A null Stages list gives null Stages in the result, not an empty list, because the
        // null-conditional chain skips both Select and ToList.
        var stages = process.Stages?.Select(stage =>
        {
            // Declared inside the stage lambda so each stage starts with no previous approver; the
            // first approver of every stage is therefore never WaitingInQueue.
            ApprovalApproverRunDto? previousApprover = null;
            var approvers = stage.Approvers?
                .OrderBy(apr => apr.Order)
                .Select(approver =>
                {
                    var approversRunDto = MapApprover(approver, previousApprover, stage.ApprovalType, usersDictionary);
                    // This works because ToList runs the Select over the Order-sorted approvers
                    // one element at a time, so the variable always holds the approver just before
                    // the current one. Example for a non-parallel stage with Orders 1, 2, 3 and
                    // votes true, none, none: the decisions come out Agreed, Pending,
                    // WaitingInQueue.
                    previousApprover = approver;

                    return approversRunDto;
                }).ToList();

            return new ApprovalStageDitailsDto
            {
                IsActive = stage.IsActive,
                EndDateTime = stage.EndDateTime,
                Approvers = approvers,
                AllowVoteChange = stage.AllowVoteChange,
                BanChangeApprovers = stage.BanChangeApprovers,
                BanChangeApproverDeputies = stage.BanChangeApproverDeputies,
                ApprovalType = stage.ApprovalType
            };
        }).ToList();

        return new ApprovalProcessWithDetailsDto
        {
            CurrentState = process.CurrentState,
            Stages = stages,
            Template = process.ApprovalTemplate,
            PublishDateTime = process.PublishDateTime,
            ApprovalBranchId = process.ApprovalBranchId,
            BanChangeApprovers = process.BanChangeApprovers,
            BanChangeApproverDeputies = process.BanChangeApproverDeputies,
            CreatedBy = process.CreatedBy,
            IsTemplateEdited = process.IsTemplateEdited,
        };
    }

    private ApproversRunDitailsDto MapApprover(ApprovalApproverRunDto approver,
        ApprovalApproverRunDto? previousApprover, ApprovalType stageApprovalType,
        Dictionary<string, UserLiteDto> usersDictionary)
    {
        UserLiteDto? approverUser = null;
        var isDeputy = false;
        // When the approver's own id is in the dictionary, that user is shown and IsDeputy stays
        // false.
        if (usersDictionary.TryGetValue(approver.ApproverId.ToString(), out var value))
        {
            approverUser = value;
        }
        else
        {
            // Otherwise the first deputy in list order that the dictionary knows stands in and
            // IsDeputy becomes true; if none is found, Approver stays null.
            foreach (var deputy in approver.Deputies)
            {
                if (!usersDictionary.TryGetValue(deputy.ToString(), out var deputyUser)) continue;
                approverUser = deputyUser;
                isDeputy = true;
                break;
            }
        }

        var deputies = new List<UserLiteDto>();
        approver.Deputies.ForEach(deputy =>
        {
            if (usersDictionary.TryGetValue(deputy.ToString(), out var value)) deputies.Add(value);
        });

        // An undecided approver gets WaitingInQueue only in a non-parallel stage, when the approver
        // before it in Order exists and is also undecided. Otherwise the result is Pending.
        var decision = approver.HasApproved switch
        {
            true => ApproverDecision.Agreed,
            false => ApproverDecision.Rejected,
            _ => stageApprovalType == ApprovalType.Parallel ||
                 previousApprover is null || previousApprover.HasApproved.HasValue
                ? ApproverDecision.Pending
                : ApproverDecision.WaitingInQueue
        };

        return new ApproversRunDitailsDto
        {
            Order = approver.Order,
            Decision = decision,
            Approver = approverUser,
            IsDeputy = isDeputy,
            Deputies = deputies
        };
    }

    /// <summary>
    /// Проверка условий для разрешения редактирования состояния согласования
    /// </summary>
    private bool IsStatusAllowToEdit(ApprovalProcessWithDetailsDto approvalProcess)
    {
        // Only the Refining state permits editing; every other state denies it.
        return approvalProcess.CurrentState is ApprovalState.Refining;
    }

    /// <summary>
    /// Проверка условий для разрешения редактирования уровня риска
    /// </summary>
    private static bool IsStatusAllowToChangeLevel(ApprovalProcessWithDetailsDto approvalProcess)
    {
        // Allowed in New and Refining only; the two early returns in the public method set this
        // flag to true without looking at any state.
        var result = approvalProcess.CurrentState switch
        {
            ApprovalState.New => true,
            ApprovalState.Refining => true,
            _ => false
        };

        return result;
    }

    /// <summary>
    /// Проверка на право выполнения действий над согласованием текущего пользователя
    /// </summary>
    private bool IsUserAllowedToApprove(ApprovalProcessWithDetailsDto approvalProcess, Guid userId)
    {
        // Определяем статус согласования
        if (approvalProcess.CurrentState != ApprovalState.InReview) return false;
        // Определяем активный этап согласования
        var currentState = approvalProcess.Stages?.FirstOrDefault(s => s.IsActive);
        // No active stage, or no stages at all, means nobody may vote; only the first stage marked
        // active is checked.
        if (currentState is null) return false;

        // A user matches through the resolved Approver, which may be a deputy standing in. So a
        // deputy present in the dictionary can vote for that slot, while an approver absent from
        // the dictionary cannot, and entries with a null Approver never match. Whether the user
        // has already voted is not checked here.
        return currentState.Approvers.Any(a =>
            a.Approver != null && Guid.Parse(a.Approver.Id) == userId);
    }
}
