/*
 * Creates, lists, edits and deletes approval templates, each a tree of stages, approvers per stage
 * and deputies per approver, and saves them through the unit of work. Create and edit validate the
 * DTO first, then open a transaction, build or patch the entity graph, and commit; on failure they
 * roll back, and a PostgreSQL unique violation becomes a localized ValidationException. Edit
 * reconciles the stored tree with the DTO: stages are matched by Id, approvers by user id, and
 * anything absent from the DTO is removed. Listing loads by specification, re-sorts in memory,
 * maps to DTOs and flags templates whose stages have expired or whose approvers and deputies no
 * longer exist.
 */
using WelveLia.Extensions;
using FluentValidation;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Infrastructure.Repositories.Specifications.Approval;

namespace WelveLia.Services.Approval
{
    public class ApprovalTemplateService : IApprovalTemplateService
    {
        #region Конструктор и поля

        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly ILogger<ApprovalTemplateService> _logger;
        private readonly IMapper _mapper;
        /// <summary>
        /// Run through ThrowIfInvalidAsync at the start of create and edit, before any transaction
        /// is opened.
        /// </summary>
        private readonly IValidator<ApprovalTemplateDto> _templateValidator;
        /// <summary>
        /// Supplies creation and modification timestamps; the listing check further down reads
        /// DateTime.UtcNow directly instead.
        /// </summary>
        private readonly IDateTimeProvider _timeProvider;
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Answers whether a user id exists; listing calls it once per approver and, for missing
        /// approvers, once per deputy until one is found.
        /// </summary>
        private readonly IUserQueryService _userQueryService;

        public ApprovalTemplateService(IValidator<ApprovalTemplateDto> templateValidator,IUnitOfWork unitOfWork,IMapper mapper,ILogger<ApprovalTemplateService> logger,IStringLocalizer<SharedResource> localizer,IUserQueryService userQueryService,IDateTimeProvider timeProvider)
        {
            _templateValidator = templateValidator;
            _unitOfWork = unitOfWork;
            _mapper = mapper;
            _logger = logger;
            _localizer = localizer;
            _userQueryService = userQueryService;
            _timeProvider = timeProvider;
        }

        #endregion
        #region Создание шаблона согласования

        /// <summary>
        /// Returns the new template's Id. Validation runs before the transaction, so invalid input
        /// throws without opening or rolling back one.
        /// </summary>
        public async Task<Guid> CreateApprovalTemplateAsync(ApprovalTemplateDto templateDto, Guid userId, CancellationToken cancellationToken)
        {
            //валидация
            await _templateValidator.ThrowIfInvalidAsync(templateDto, _logger, cancellationToken);

            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                // Маппинг DTO в сущности
                var template = _mapper.Map<ApprovalTemplate>(templateDto);
                // Stages are rebuilt from the DTO here rather than taken from the mapper, so stage
                // order, approver order and the link ids below are set by this loop.
                template.Stages = new List<ApprovalStage>();
                template.CreatedOn = _timeProvider.UtcNow;
                template.CreatedBy = userId;
                // Orders are 1-based and follow DTO position: three stages get 1, 2, 3, and within
                // each stage approver numbering restarts at 1.
                ushort stageOrder = 1;
                foreach (var stageDto in templateDto.Stages)
                {
                    var stage = _mapper.Map<ApprovalStage>(stageDto);
                    // The stage needs its Id before approvers are built, since every approver and
                    // deputy row carries it as ApprovalStageId.
                    stage.Id = Guid.NewGuid();
                    stage.Approvers = new List<ApprovalStageApprover>();
                    stage.Order = stageOrder++;

                    ushort approverOrder = 1;
                    foreach (var approverDto in stageDto.Approvers)
                    {
                        var approver = new ApprovalStageApprover
                        {
                            ApprovalStageId = stage.Id,
                            ApproverId = approverDto.Id,
                            Order = approverOrder++,
                            Deputies = new List<ApprovalStageDeputy>(),
                        };
                        // Добавляем заместителей согласующего лица
                        if (approverDto.Deputies != null)
                        {
                            // A null Deputies list leaves the approver with an empty list; each
                            // deputy row repeats the stage and approver ids to tie it to this
                            // approver within this stage.
                            foreach (var deputyId in approverDto.Deputies)
                            {
                                var deputy = new ApprovalStageDeputy
                                {
                                    ApprovalStageId = stage.Id,
                                    ApproverId = approverDto.Id,
                                    DeputyId = deputyId
                                };
                                approver.Deputies.Add(deputy);
                            }
                        }

                        stage.Approvers.Add(approver);
                    }

                    template.Stages.Add(stage);
                }
               
                await _unitOfWork.ApprovalTemplates.AddAsync(template, cancellationToken);
                await _unitOfWork.CommitTransactionAsync();

                _logger.LogInformation("Шаблон согласования с ID: {TemplateId} создан", template.Id);
                return template.Id;
            }
            catch (DbUpdateException dbEx)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);

                // SqlState 23505 is PostgreSQL's unique_violation, reported to the caller as a
                // localized ValidationException. This throw leaves the method directly, because
                // exceptions thrown inside one catch clause are not caught by a sibling catch.
                if (dbEx.InnerException is PostgresException pgEx && pgEx.SqlState == "23505")
                {
                    // Обработка ошибки уникальности
                    _logger.LogWarning("Попытка создать дубликат шаблона согласования");
                    throw new ValidationException(_localizer["ApprovalTemplateExists"].ToString());
                }

                _logger.LogError(dbEx, "Ошибка при обновлении базы данных");
                // Any other database update failure is replaced by a generic exception; the
                // original details survive only in the log.
                throw new Exception("Произошла ошибка при сохранении данных. Попробуйте позже.");
            }
            catch (Exception ex)
            {
                // Non-database failures, cancellation included, are rolled back and rethrown
                // unchanged.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);

                _logger.LogError(ex, "Ошибка при создании шаблона согласования");
                throw;
            }
        }

        #endregion

        #region Получение списка шаблонов согласования

        /// <summary>
        /// The specification receives the search and sort arguments, but whatever order it yields
        /// is replaced by SortTemplates, so the final order is decided in memory. Every returned
        /// DTO passes through the deep validation below.
        /// </summary>
        public async Task<IEnumerable<ApprovalTemplateDto>> GetApprovalTemplatesAsync(string search, string sortField, string sortDirection,
            CancellationToken cancellationToken)
        {
            //фильтрация и сортировка
            var specification = new ApprovalTemplateSortedSpec(search, sortField, sortDirection);

            IReadOnlyList<ApprovalTemplate> approvalTemplates;

            approvalTemplates = await _unitOfWork.ApprovalTemplates.ListBySpecAsync(specification, cancellationToken);
            approvalTemplates = SortTemplates(approvalTemplates, sortField, sortDirection);

            //проверка выгружаемых из БД записей на валидность
            var templatesWithValidation = _mapper.Map<List<ApprovalTemplateDto>>(approvalTemplates);
            // Validation changes the DTOs in place and throws nothing; invalid templates are
            // returned with HasValidationError set.
            await ValidateTemplatesAsync(templatesWithValidation, cancellationToken);

            return templatesWithValidation;
        }
        #endregion

        #region Удаление шаблона согласования

        /// <summary>
        /// The lookup runs outside the transaction, so an unknown id throws KeyNotFoundException
        /// without a transaction being opened.
        /// </summary>
        public async Task DeleteApprovalTemplateAsync(Guid id, CancellationToken cancellationToken)
        {
            //проверка
            var template = await _unitOfWork.ApprovalTemplates.GetByIdAsync(id, cancellationToken);

            if (template == null)
            {
                _logger.LogWarning("Шаблон согласования с ID: {TemplateId} не найден.", id);
                throw new KeyNotFoundException(_localizer["ApprovalTemplateNotFound"].ToString());
            }

            try
            {
                await _unitOfWork.BeginTransactionAsync(cancellationToken);

                _unitOfWork.ApprovalTemplates.Remove(template);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                _logger.LogInformation("Шаблон согласования с ID: {TemplateId} удален", id);
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);

                _logger.LogError(ex, "Ошибка при удалении шаблона согласования");
                throw;
            }
        }
        #endregion

        #region Редактирование шаблона согласования

        /// <summary>
        /// Unlike create, the validator is called without the cancellation token. The template is
        /// loaded before the transaction, then its header and its stages are updated on the loaded
        /// entity, and a single commit persists both.
        /// </summary>
        public async Task EditApprovalTemplateAsync(ApprovalTemplateDto templateDto, Guid userId, CancellationToken cancellationToken)
        {
            // Валидация
            await _templateValidator.ThrowIfInvalidAsync(templateDto, _logger);

            // Получение существующего шаблона
            var existingTemplate = await _unitOfWork.ApprovalTemplates.GetByIdAsync(templateDto.Id, cancellationToken);
            if (existingTemplate == null)
            {
                _logger.LogWarning("Approval template with ID: {TemplateId} not found.", templateDto.Id);
                throw new KeyNotFoundException(_localizer["ApprovalTemplateNotFound"].ToString());
            }

            try
            {
                await _unitOfWork.BeginTransactionAsync(cancellationToken);

                // Обновление метаданных шаблона
                UpdateTemplateMetadata(existingTemplate, templateDto, userId);

                // Обработка этапов согласования
                await ProcessStagesAsync(existingTemplate, templateDto.Stages, cancellationToken);

                // Сохранение изменений
                _unitOfWork.ApprovalTemplates.Update(existingTemplate);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                _logger.LogInformation("Approval template with ID: {TemplateId} successfully updated.", templateDto.Id);
            }
            catch (DbUpdateException dbEx)
            {

                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                if (dbEx.InnerException is PostgresException pgEx && pgEx.SqlState == "23505")
                {
                    // Обработка ошибки уникальности
                    _logger.LogWarning("Попытка создать дубликат шаблона согласования");
                    throw new ValidationException(_localizer["ApprovalTemplateExists"].ToString());
                }

                _logger.LogError(dbEx, "Ошибка при обновлении базы данных");
                // Unlike create, the fallback message for other database failures is localized
                // here.
                throw new Exception(_localizer["DatabaseSaveError"].ToString());
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);

                _logger.LogError(ex, "Error while editing approval template.");
                throw;
            }
        }

        /// <summary>
        /// Copies only the editable header fields and stamps modification time and user; CreatedOn
        /// and CreatedBy keep their stored values.
        /// </summary>
        private void UpdateTemplateMetadata(ApprovalTemplate existingTemplate, ApprovalTemplateDto templateDto, Guid userId)
        {
            existingTemplate.TemplateName = templateDto.TemplateName;
            existingTemplate.ApprovalName = templateDto.ApprovalName;
            existingTemplate.PublishImmediately = templateDto.PublishImmediately;
            existingTemplate.BanChangeApprovers = templateDto.BanChangeApprovers;
            existingTemplate.BanChangeApproverDeputies = templateDto.BanChangeApproverDeputies;
            existingTemplate.ApprovalDescription = templateDto.ApprovalDescription;
            existingTemplate.LastModifiedOn = _timeProvider.UtcNow;
            existingTemplate.LastModifiedBy = userId;
        }

        /// <summary>
        /// Walks the DTO stages in order, matching each to a stored stage by Id. Unmatched DTOs
        /// become new stages with fresh Ids, matched ones are updated in place, and one counter
        /// numbers both kinds so Order follows DTO position. Example: stored A and B with DTOs [B,
        /// new] give B order 1, a new stage order 2, and A is removed afterwards.
        /// </summary>
        private async Task ProcessStagesAsync(ApprovalTemplate existingTemplate, List<ApprovalStageDto> stageDtos, CancellationToken cancellationToken)
        {
            ushort stageOrder = 1;
            // New stages get generated Ids that no DTO carries, so they are collected here to keep
            // RemoveDeletedStages from discarding them.
            var newStageIds = new HashSet<Guid>();

            foreach (var stageDto in stageDtos)
            {
                var existingStage = existingTemplate.Stages
                    .FirstOrDefault(s => s.Id == stageDto.Id);

                if (existingStage == null)
                {
                    // Создание нового этапа
                    var newStage = CreateNewStage(stageDto, existingTemplate.Id, stageOrder++);
                    newStageIds.Add(newStage.Id);
                    existingTemplate.Stages.Add(newStage);
                    // The new stage is added both to the template's collection and to the stage
                    // repository.
                    await _unitOfWork.ApprovalStages.AddAsync(newStage, cancellationToken);
                }
                else
                {
                    // Обновление существующего этапа
                    UpdateExistingStage(existingStage, stageDto, stageOrder++);
                }
            }

            // Удаление больше не существующих этапов
            RemoveDeletedStages(existingTemplate, stageDtos, newStageIds);
        }

        /// <summary>
        /// Builds a stage with a fresh Id linked to the template. Unlike create and
        /// UpdateApprovers, each approver's Order is copied from the DTO instead of being
        /// renumbered; null deputies become an empty list.
        /// </summary>
        private ApprovalStage CreateNewStage(ApprovalStageDto stageDto, Guid templateId, ushort order)
        {
            var newStage = _mapper.Map<ApprovalStageDto, ApprovalStage>(stageDto);
            newStage.Id = Guid.NewGuid();
            newStage.ApprovalTemplateId = templateId;
            newStage.Order = order;
            newStage.Approvers = stageDto.Approvers.Select(apr => new ApprovalStageApprover
            {
                ApprovalStageId = newStage.Id,
                ApproverId = apr.Id,
                Order = apr.Order,
                Deputies = apr.Deputies?.Select(dpt => new ApprovalStageDeputy
                {
                    ApproverId = apr.Id,
                    DeputyId = dpt,
                    ApprovalStageId = newStage.Id
                }).ToList() ?? new List<ApprovalStageDeputy>()
            }).ToList();

            return newStage;
        }

        /// <summary>
        /// Overwrites every editable stage field from the DTO, applies the position passed in by
        /// ProcessStagesAsync, then reconciles the approvers.
        /// </summary>
        private void UpdateExistingStage(ApprovalStage existingStage, ApprovalStageDto stageDto, ushort order)
        {
            existingStage.StageName = stageDto.StageName;
            existingStage.ApprovalType = stageDto.ApprovalType;
            existingStage.LimitApprovalTime = stageDto.LimitApprovalTime;
            existingStage.AllowVoteChange = stageDto.AllowVoteChange;
            existingStage.BanChangeApprovers = stageDto.BanChangeApprovers;
            existingStage.BanChangeApproverDeputies = stageDto.BanChangeApproverDeputies;
            existingStage.SuccessPrinciple = stageDto.SuccessPrinciple;
            existingStage.PercentageRequired = stageDto.PercentageRequired;
            existingStage.EndDateTime = stageDto.EndDateTime;
            existingStage.AbstainVoteStatus = stageDto.AbstainVoteStatus;
            existingStage.Order = order;

            UpdateApprovers(existingStage, stageDto.Approvers);
        }

        /// <summary>
        /// Approvers are matched by user id, not row id. A known approver is renumbered and its
        /// Deputies list replaced wholesale with rows built from the DTO; an unknown one is
        /// appended with the next number. A user id repeated in the DTO hits the same row twice, so
        /// the later entry's order and deputies win. Afterwards, approvers whose user id is absent
        /// from the DTO are removed; ones just appended stay, since their ids come from the DTO.
        /// </summary>
        private void UpdateApprovers(ApprovalStage existingStage, List<ApproverDto> approverDtos)
        {
            ushort approverOrder = 1;

            foreach (var approverDto in approverDtos)
            {
                var existingApprover = existingStage.Approvers
                    .FirstOrDefault(a => a.ApproverId == approverDto.Id);

                if (existingApprover == null)
                {
                    existingStage.Approvers.Add(CreateNewApprover(approverDto, existingStage.Id, approverOrder++));
                }
                else
                {
                    existingApprover.Order = approverOrder++;
                    existingApprover.Deputies = approverDto.Deputies?.Select(deputyId => new ApprovalStageDeputy
                    {
                        ApprovalStageId = existingStage.Id,
                        ApproverId = approverDto.Id,
                        DeputyId = deputyId
                    }).ToList() ?? new List<ApprovalStageDeputy>();
                }
            }
            // Удаления согласующего лица из проекта
            existingStage.Approvers.RemoveAll(a => approverDtos.All(dto => dto.Id != a.ApproverId));
        }


        /// <summary>
        /// Builds an approver for an existing stage; each deputy row carries the same stage and
        /// approver ids as its parent, and null deputies give an empty list.
        /// </summary>
        private ApprovalStageApprover CreateNewApprover(ApproverDto approverDto, Guid stageId, ushort order)
        {
            return new ApprovalStageApprover
            {
                ApprovalStageId = stageId,
                ApproverId = approverDto.Id,
                Order = order,
                Deputies = approverDto.Deputies?.Select(deputyId => new ApprovalStageDeputy
                {
                    ApprovalStageId = stageId,
                    ApproverId = approverDto.Id,
                    DeputyId = deputyId
                }).ToList() ?? new List<ApprovalStageDeputy>()
            };
        }

        /// <summary>
        /// A stage is kept if it was just created or its Id appears among the DTOs; all other
        /// stages are removed from the collection.
        /// </summary>
        private void RemoveDeletedStages(ApprovalTemplate existingTemplate, List<ApprovalStageDto> stageDtos, HashSet<Guid> newStageIds)
        {
            existingTemplate.Stages.RemoveAll(stage =>
                !newStageIds.Contains(stage.Id) &&
                stageDtos.All(dto => dto.Id != stage.Id));
        }
        #endregion
        #region Валидации

        /// <summary>
        /// Templates are checked one at a time, each awaiting its user lookups in sequence.
        /// </summary>
        private async Task ValidateTemplatesAsync(IEnumerable<ApprovalTemplateDto> templates,CancellationToken cancellationToken)
        {
            foreach (var template in templates)
            {
                await ValidateApprovalTemplateAsync(template, cancellationToken);
            }
        }
        #region глубокая валидация согласующих этапов
        /// <summary>
        /// Sets HasValidationError and stops at the first problem found: a time-limited stage whose
        /// EndDateTime is already past, or an approver who no longer exists and has no existing
        /// deputy. The flag is only ever set to true here, never cleared. Example: a missing
        /// approver with deputies [d1 missing, d2 present] passes; if both deputies are missing the
        /// template is flagged.
        /// </summary>
        private async Task ValidateApprovalTemplateAsync(ApprovalTemplateDto templateDto, CancellationToken cancellationToken)
        {
            // 1. Валидация этапов
            foreach (var stage in templateDto.Stages)
            {
                // 1.1 Проверка срока действия этапа
                if (stage.LimitApprovalTime &&
                    stage.EndDateTime.HasValue &&
                    stage.EndDateTime.Value < DateTime.UtcNow)
                {
                    templateDto.HasValidationError = true;
                    return; // Ранний выход - если один этап просрочен, шаблон не валиден
                }
                // 1.2 Проверка согласующих лиц
                foreach (var approver in stage.Approvers)
                {
                    // 1.2.1 Проверяем основного согласующего
                    bool approverExists = await _userQueryService.ExistsAsync(approver.Id, cancellationToken);
                    if (!approverExists)
                    {
                        // 1.2.2 Проверяем заместителей
                        bool deputyFound = false;
                        // The loop stops at the first deputy that exists, so later deputies are
                        // never queried.
                        foreach (var deputyId in approver.Deputies)
                        {
                            bool deputyExists = await _userQueryService.ExistsAsync(deputyId, cancellationToken);
                            if (deputyExists)
                            {
                                // Если есть хотя бы один существующий заместитель - считаем валидным
                                deputyFound = true;
                                break;
                            }
                        }
                        if (!deputyFound)
                        {
                            templateDto.HasValidationError = true;
                            return;
                        }
                    }
                }
            }
        }
        #endregion
        #endregion

        #region Сортировка шаблонов
        /// <summary>
        /// Sorts in memory. Only "asc", in any case, gives ascending order; any other direction,
        /// null included, gives descending. A sortField of "stagecount" in any case sorts by number
        /// of stages; every other value, null included, sorts by CreatedOn. Example: stage counts
        /// 3, 1, 2 with "StageCount" and "ASC" come out as 1, 2, 3. LINQ ordering is stable, so
        /// ties keep the order the specification returned.
        /// </summary>
        private IReadOnlyList<ApprovalTemplate> SortTemplates(IReadOnlyList<ApprovalTemplate> templates,string sortField,string sortDirection)
        {
            bool isAscending = string.Equals(sortDirection, "asc", StringComparison.OrdinalIgnoreCase);

            Func<ApprovalTemplate, object> keySelector = sortField?.ToLower() switch
            {
                var field when field == "stagecount" => t => t.Stages.Count,
                // Сортировка по умолчанию
                _ => t => t.CreatedOn
            };

            return isAscending
                ? templates.OrderBy(keySelector).ToList()
                : templates.OrderByDescending(keySelector).ToList();
        }
        #endregion
    }
}
