/*
 * Turns an admin-edited approval template into ordered stage DTOs, then turns those DTOs into
 * stage-run entities attached to an ApprovalProcess. BuildStages copies each edited stage's
 * settings and approvers, numbering the stages from their list position. FillStageRuns takes that
 * list and builds one run per stage, with one active run per approver. The two methods share no
 * state, so the caller passes BuildStages' result into FillStageRuns.
 */
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Services.ProcessModeling.Approval
{
    /// <summary>Converts an admin-edited template into run-time stage DTOs.</summary>
    internal static class EditedTemplateMapper
    {
        internal static List<ApprovalStageDto> BuildStages(EditedApprovalTemplateDto editedTemplate)
        {
            // The list is sized to the stage count, and the result holds exactly one DTO per
            // edited stage, in the same order.
            var stages = new List<ApprovalStageDto>(editedTemplate.Stages.Count);

            stages.AddRange(editedTemplate.Stages.Select((editedStage, stageIndex) => new ApprovalStageDto
            {
                StageName = editedStage.StageName,
                Order = (ushort)(stageIndex + 1),
                ApprovalType = editedStage.ApprovalType,
                AllowVoteChange = editedStage.AllowVoteChange,
                BanChangeApprovers = editedStage.BanChangeApprovers,
                BanChangeApproverDeputies = editedStage.BanChangeApproverDeputies,
                LimitApprovalTime = editedStage.LimitApprovalTime,
                SuccessPrinciple = editedStage.SuccessPrinciple,
                PercentageRequired = editedStage.PercentageRequired,
                EndDateTime = editedStage.EndDateTime,
                AbstainVoteStatus = editedStage.AbstainVoteStatus,
                Approvers = editedStage.Approvers.Select(editedApprover => new ApproverDto
                {
                    Id = editedApprover.Id,
                    Order = editedApprover.Order,
                    Deputies = editedApprover.Deputies
                }).ToList()
            }));

            return stages;
        }

        /// <summary>Fills the run data on <paramref name="process"/> for a SPECIFIC (admin-edited) approval.</summary>
        internal static void FillStageRuns(ApprovalProcess process, IReadOnlyList<ApprovalStageDto> stages)
        {
            // Each DTO becomes one stage run, appended to process.StageRuns in list order. Runs
            // already on the process are kept.
            foreach (var stage in stages)
            {
                // The run gets its Id before its approvers are built, because each approver run
                // links back through ApprovalStageRunId.
                var stageRun = new ApprovalStageRun
                {
                    Id = Guid.NewGuid(),
                    ApprovalProcessId = process.Id,
                    Order = stage.Order,
                    StageName = stage.StageName,
                    ApprovalType = stage.ApprovalType,
                    SuccessPrinciple = stage.SuccessPrinciple,
                    PercentageRequired = stage.PercentageRequired,
                    BanChangeApprovers = stage.BanChangeApprovers,
                    BanChangeApproverDeputies = stage.BanChangeApproverDeputies,
                    LimitApprovalTime = stage.LimitApprovalTime,
                    AllowVoteChange = stage.AllowVoteChange,
                    EndDateTime = stage.EndDateTime,
                    AbstainVoteStatus = stage.AbstainVoteStatus
                };

                foreach (var approver in stage.Approvers)
                {
                    // Every approver run starts active. ToArray puts the deputies into a new array
                    // on the run rather than sharing the DTO's collection.
                    stageRun.Approvers.Add(new ApprovalApproverRun
                    {
                        Id = Guid.NewGuid(),
                        ApprovalStageRunId = stageRun.Id,
                        ApproverId = approver.Id,
                        Deputies = approver.Deputies.ToArray(),
                        Order = approver.Order,
                        IsActive = true
                    });
                }

                // The stage is attached only after its approver list is complete.
                process.StageRuns.Add(stageRun);
            }
        }
    }
}
