using System;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Approval.Validations;

/// <summary>
/// Class validates transition rules for approval process
/// </summary>
public interface IStateTransitionValidator
{
    /// <summary>
    /// Returns void, so a rejected transition can only be signalled by throwing. publishDateTime
    /// may be omitted.
    /// </summary>
    void ValidateTransition(ApprovalState oldState, ApprovalState newState, bool publishImmediately, DateTime? publishDateTime = default);
}
