using Stateless;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Handlers.ProcessModeling.Approval;

/// <summary>
/// Encapsulates the approval process state machine.
/// Uses the Stateless library to model approval transitions.
/// </summary>
public class ApprovalProcessStateMachine
{
    /// <summary>
    /// Publish leads to different states depending on the current state. From Approvement it goes
    /// to Approved, from Approved to Published (guarded), and from Scheduled back to Approved.
    /// </summary>
    private readonly StateMachine<ApprovalState, ApprovalTrigger> _machine;
    private readonly Action<ApprovalState>? _onStateChanged;

    /// <summary>
    /// Creates a new approval process state machine.
    /// </summary>
    /// <param name="initialState">The initial approval state.</param>
    /// <param name="publishImmediately">Whether to allow direct publishing from Approved state.</param>
    /// <param name="onStateChanged">Callback invoked when state changes.</param>
    public ApprovalProcessStateMachine(
        ApprovalState initialState,
        bool publishImmediately,
        Action<ApprovalState>? onStateChanged)
    {
        _machine = new StateMachine<ApprovalState, ApprovalTrigger>(initialState);
        _onStateChanged = onStateChanged;

        // publishImmediately is captured by the Publish guard in Approved and stays fixed for this
        // instance's lifetime.
        ConfigureStateMachine(publishImmediately);

        _machine.OnTransitioned(transition =>
        {
            // Runs after every completed transition but passes only the destination, not the
            // trigger or the source state.
            _onStateChanged?.Invoke(transition.Destination);
        });
    }

    /// <summary>
    /// Gets the current state of the approval process.
    /// </summary>
    public ApprovalState State => _machine.State;

    /// <summary>
    /// Configures the state machine transitions.
    /// </summary>
    private void ConfigureStateMachine(bool publishImmediately)
    {
        // Created -> Edition
        _machine.Configure(ApprovalState.Created)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition);

        // Edition -> Approvement
        _machine.Configure(ApprovalState.Edition)
            .Permit(ApprovalTrigger.StartApproval, ApprovalState.Approvement);

        // Approvement -> Revision, Overdue, Edition, or Approved
        // Note: Cannot approve directly when Overdue - must complete edition first
        _machine.Configure(ApprovalState.Approvement)
            .Permit(ApprovalTrigger.RequestRevision, ApprovalState.Revision)
            .Permit(ApprovalTrigger.MarkOverdue, ApprovalState.Overdue)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition)
            .Permit(ApprovalTrigger.Publish, ApprovalState.Approved);

        // Revision -> Edition (edit and resubmit)
        _machine.Configure(ApprovalState.Revision)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition);

        // Approved -> Published, Scheduled, Revision, or Edition
        _machine.Configure(ApprovalState.Approved)
            .PermitIf(ApprovalTrigger.Publish, ApprovalState.Published, () => publishImmediately)
            .Permit(ApprovalTrigger.CompletePublication, ApprovalState.Published)
            .Permit(ApprovalTrigger.SchedulePublication, ApprovalState.Scheduled)
            .Permit(ApprovalTrigger.RequestRevision, ApprovalState.Revision)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition);

        // Scheduled -> Published or back to Approved
        _machine.Configure(ApprovalState.Scheduled)
            .Permit(ApprovalTrigger.CompletePublication, ApprovalState.Published)
            .Permit(ApprovalTrigger.Publish, ApprovalState.Approved);

        // Overdue -> Edition (must edit), Approvement (can complete approval directly)
        _machine.Configure(ApprovalState.Overdue)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition)
            .Permit(ApprovalTrigger.StartApproval, ApprovalState.Approvement);

        // Published -> Edition (for version control)
        _machine.Configure(ApprovalState.Published)
            .Permit(ApprovalTrigger.StartEditing, ApprovalState.Edition);
    }

    /// <summary>
    /// Fires a trigger asynchronously.
    /// </summary>
    public async Task FireAsync(ApprovalTrigger trigger)
    {
        // Stateless throws InvalidOperationException for a trigger the current state does not
        // permit. This includes Publish in Approved when publishImmediately is false.
        await _machine.FireAsync(trigger);
    }

    /// <summary>
    /// Adds an async hook for state transitions.
    /// </summary>
    public void OnTransitionedAsync(Func<StateMachine<ApprovalState, ApprovalTrigger>.Transition, Task> handler)
    {
        // Async handlers need triggers fired through FireAsync, which is the only firing method
        // this class exposes.
        _machine.OnTransitionedAsync(handler);
    }

    /// <summary>
    /// Creates a configuration for a specific state.
    /// </summary>
    public StateMachine<ApprovalState, ApprovalTrigger>.StateConfiguration Configure(ApprovalState state)
    {
        // Exposes the underlying configuration, so callers can add transitions beyond those set up
        // in ConfigureStateMachine.
        return _machine.Configure(state);
    }
}
