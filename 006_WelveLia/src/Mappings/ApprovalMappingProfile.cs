/*
 * Registers Mapster rules for approval templates in three groups: request models into DTOs, DTOs
 * to and from domain entities and response view models, and running approval processes into run
 * DTOs. Nested collections such as stages, approvers and deputies are converted by the rules for
 * their element types, so those element rules must stay consistent with the parent rules that use
 * them. On the DTO side an approver keeps its deputies as plain Guid ids, while on the entity side
 * each deputy is an ApprovalStageDeputy object.
 */
using Mapster;
using WelveLia.Application.DTOs.Common;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.InputModels.Approvals;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Approvals;
using ApprovalTemplateDto = WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates.ApprovalTemplateDto;
using ApprovalStageDto = WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates.ApprovalStageDto;
using ApproverDto = WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates.ApproverDto;
using WelveLia.Application.DTOs.ProcessModeling.Approval;

namespace WelveLia.Mappings;

public class ApprovalMappingProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        #region Request->DTO

        // Each element of Stages is converted by the ApprovalStageRequest-to-ApprovalStageDto rule
        // registered just below.
        config.NewConfig<ApprovalTemplateRequest, ApprovalTemplateDto>()
            .Map(dest => dest.Stages, src => src.Stages);

        config.NewConfig<ApprovalStageRequest, ApprovalStageDto>();
        #endregion

        #region Entity->ViewModel
        // TwoWays also registers the entity-to-DTO direction, and the nested stages go through the
        // ApprovalStage rule below in either direction.
        config.NewConfig<ApprovalTemplateDto, Domain.ProcessModeling.Entities.ApprovalTemplates.ApprovalTemplate>()
            .TwoWays();
            
        config.NewConfig<ApprovalStage, ApprovalStageDto>()
            .Map(dest => dest.Approvers, src => src.Approvers)
            .TwoWays();

        // Deputies are flattened to their DeputyId values, so an approver with two deputy rows
        // becomes a DTO holding two Guids.
        config.NewConfig<ApprovalStageApprover, ApproverDto>()
            .Map(dest => dest.Id, src => src.ApproverId)
            .Map(dest => dest.Order, src => src.Order)
            .Map(dest => dest.Deputies,
                src => src.Deputies.Select(d => d.DeputyId))
            .TwoWays();

        // Lets a lone deputy, or a collection of deputies, be adapted straight into its Guid id.
        config.NewConfig<ApprovalStageDeputy, Guid>()
            .ConstructUsing(deputy => deputy.DeputyId);

        config.NewConfig<ApproverRequest, ApproverDto>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.Order, src => src.Order)
            .Map(dest => dest.Deputies, src => src.Deputies);

        // Members other than Stages, such as a lite response's fields, are matched by name only.
        config.NewConfig<ApprovalTemplateDto, ApprovalTemplateResponse>()
            .Map(dest => dest.Stages, src => src.Stages);

        config.NewConfig<ApprovalTemplateDto, ApprovalTemplateLiteResponse>();

        config.NewConfig<ApprovalStageDto, ApprovalStageResponse>()
            .Map(dest => dest.Approvers, src => src.Approvers)
            .TwoWays();

        config.NewConfig<ApproverDto, ApprovalResponse>()
            .TwoWays();

        // NewConfig starts a fresh rule for this pair, so this replaces the reverse direction from
        // the TwoWays above. A null Deputies list becomes no deputy rows instead of failing in
        // Select.
        config.NewConfig<ApproverDto, ApprovalStageApprover>()
            .Map(dest => dest.ApproverId, src => src.Id)
            .Map(dest => dest.Deputies, 
                src => (src.Deputies ?? new List<Guid>()).Select(deputyId => new ApprovalStageDeputy
                {
                    DeputyId = deputyId
                }));

        // This is the inverse of the deputy-to-Guid rule, so a bare Guid becomes a deputy object
        // that carries only its DeputyId.
        config.NewConfig<Guid, ApprovalStageDeputy>()
            .Map(dest => dest.DeputyId, src => src);

        #endregion

        #region ApprovalRuns

        // Built by hand rather than by name matching. Stage runs are sorted by Order, and
        // approvers keep their enumeration order. A missing template maps to a null
        // ApprovalTemplate, and a present one becomes a ResourceLiteDto holding its Id and
        // ApprovalName.
        config.NewConfig<ApprovalProcess, ApprovalProcessRunDto>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.CurrentState, src => src.CurrentState)
            .Map(dest => dest.CreatedBy, src => src.CreatedBy)
            .Map(dest => dest.PublishDateTime, src => src.PublishDateTime)
            .Map(dest => dest.IsTemplateEdited, src => src.IsTemplateEdited)
            .Map(dest => dest.ApprovalTemplate, src => src.ApprovalTemplate != null 
                ? new ResourceLiteDto { Id = src.ApprovalTemplate.Id, Name = src.ApprovalTemplate.ApprovalName }
                : null)
            .Map(dest => dest.Stages, src => src.StageRuns
                .OrderBy(sr => sr.Order)
                .Select(sr => new ApprovalStageRunDto
                {
                    Id = sr.Id,
                    Order = sr.Order,
                    IsActive = sr.IsActive,
                    StageName = sr.StageName,
                    ApprovalType = sr.ApprovalType,
                    SuccessPrinciple = sr.SuccessPrinciple,
                    PercentageRequired = sr.PercentageRequired,
                    LimitApprovalTime = sr.LimitApprovalTime,
                    AllowVoteChange = sr.AllowVoteChange,
                    BanChangeApprovers = sr.BanChangeApprovers,
                    BanChangeApproverDeputies = sr.BanChangeApproverDeputies,
                    EndDateTime = sr.EndDateTime,
                    AbstainVoteStatus = sr.AbstainVoteStatus,
                    Approvers = sr.Approvers.Select(a => new ApprovalApproverRunDto
                    {
                        ApproverId = a.ApproverId,
                        Deputies = a.Deputies.ToList(),
                        Order = a.Order,
                        HasApproved = a.HasApproved,
                        DecisionOn = a.DecisionOn,
                        IsActive = a.IsActive
                    }).ToList()
                })
                .ToList());
        #endregion
    }
}
