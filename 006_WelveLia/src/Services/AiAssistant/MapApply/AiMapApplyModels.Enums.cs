/*
 * Enumerations that serialize to JSON as their member names rather than as integers: error codes
 * for validating a submitted map, and the reasons an apply request can be rejected.
 */
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Gpt;

namespace WelveLia.Services.AiAssistant.MapApply;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiMapValidationErrorCode
{
    EmptyMap,
    TooManyElements,
    DuplicateId,
    UnknownNodeType,
    InvalidGeometry,
    UnknownParent,
    ParentCannotContainNodes,
    ParentCycle,
    UnknownConnectorEndpoint,
    SelfLoop,
    UnsupportedConnectorType,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AiMapApplyRejection
{
    InvalidMap,
    DraftRequired,
    NotLatestDraft,
    ApprovalNotInEditing,
    VersionConflict,
}
