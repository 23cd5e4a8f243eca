/*
 * Rebuilds typed approval-history payloads from stored JSON, and defines the query shapes used to
 * read approval processes. The serializer picks the payload class from the action type, so the
 * stored JSON must match the type recorded next to it. Both specifications filter on MapId and
 * eager-load stage runs with their approvers. They differ in the extra data loaded: one adds the
 * template, the other adds the map and the history entries.
 */
using Ardalis.Specification;

using Newtonsoft.Json;

using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;

using System;
using System.Linq;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval
{
    public static class ApprovalHistoryPayloadSerializer
    {
        /// <summary>
        /// Returns null when there is no JSON; otherwise it deserializes into the payload class
        /// paired with the action type and returns it as the shared HistoryActionPayload base.
        /// </summary>
        public static HistoryActionPayload? DeserializeActionPayload(
            string? payloadJson,
            ApprovalHistoryActionType actionType)
        {
            // This check runs before the switch, so a null payload gives null even for an action
            // type the switch does not list, instead of throwing.
            if (payloadJson == null)
                return null;

            // Each listed enum value maps to one payload class; a non-null payload whose type has
            // no branch here falls to the default arm and throws.
            return actionType switch
            {
                ApprovalHistoryActionType.StatusChanged =>
                    JsonConvert.DeserializeObject<StatusChangedPayload>(payloadJson),

                ApprovalHistoryActionType.EditorsUpdated =>
                    JsonConvert.DeserializeObject<EditorsUpdatedPayload>(payloadJson),

                ApprovalHistoryActionType.ApprovalStarted =>
                    JsonConvert.DeserializeObject<ApprovalStartedPayload>(payloadJson),

                ApprovalHistoryActionType.ApprovalCancelled =>
                    JsonConvert.DeserializeObject<ApprovalCancelledPayload>(payloadJson),

                ApprovalHistoryActionType.VoteReceived =>
                    JsonConvert.DeserializeObject<VoteReceivedPayload>(payloadJson),

                ApprovalHistoryActionType.VoteChanged =>
                    JsonConvert.DeserializeObject<VoteChangedPayload>(payloadJson),

                ApprovalHistoryActionType.ApproversUpdated =>
                    JsonConvert.DeserializeObject<ApproversUpdatedPayload>(payloadJson),

                ApprovalHistoryActionType.PublishScheduled =>
                    JsonConvert.DeserializeObject<PublishedScheduledPayload>(payloadJson),

                ApprovalHistoryActionType.PublishScheduleCancelled =>
                    JsonConvert.DeserializeObject<PublishScheduleCancelledPayload>(payloadJson),

                ApprovalHistoryActionType.StageStarted =>
                    JsonConvert.DeserializeObject<StageStartedPayload>(payloadJson),

                ApprovalHistoryActionType.StageCompleted =>
                    JsonConvert.DeserializeObject<StageCompletedPayload>(payloadJson),

                ApprovalHistoryActionType.StageApprovalDateExpired =>
                    JsonConvert.DeserializeObject<StageApprovalDateExpiredPayload>(payloadJson),
                _ => throw new Exception("Unknown approval action type"),
            };
        }

    }
    public sealed class ApprovalProcessRunSpec : Specification<ApprovalProcess>
    {
        public ApprovalProcessRunSpec(Guid processId)
        {
            // The given id is compared with MapId, not with a key of the process itself.
            Query.Where(ap => ap.MapId == processId);

            Query.Include(ap => ap.ApprovalTemplate);

            // ThenInclude loads Approvers under each stage run, so stages and their approvers come
            // back together.
            Query.Include(ap => ap.StageRuns)
                .ThenInclude(sr => sr.Approvers);
        }
    }
    /// <summary>
    /// Two-type specification whose result type is the entity itself, loading the map and histories
    /// in place of the template.
    /// </summary>
    public sealed class ApprovalProcessWithDitailsSpec : Specification<ApprovalProcess, ApprovalProcess>
    {
        public ApprovalProcessWithDitailsSpec(Guid nodeId)
        {
            Query.Where(ap => ap.MapId == nodeId);

            Query.Include(ap => ap.Map);
            Query.Include(ap => ap.Histories);

            Query.Include(ap => ap.StageRuns)
                .ThenInclude(sr => sr.Approvers);

            // An identity projection, so callers get ApprovalProcess entities with the includes
            // above applied.
            Query.Select(ap => ap);
        }
    }
}
