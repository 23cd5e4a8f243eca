/*
 * Decides whether an approval may move from one state to another, and throws when it may not.
 * StateTransitionValidator packs its arguments into a TransitionModel and passes it to an injected
 * IValidator. TransitionModelValidator supplies one such validator, which checks the pair against
 * a fixed table of allowed moves and uses a localized error message. PublishDateTime matters only
 * when a Cancelled approval is moved to ScheduledPublication.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.Localization;
using WelveLia.Shared.Enums;
using System;

namespace WelveLia.Services.ProcessModeling.Approval.Validations
{
    public class StateTransitionValidator : IStateTransitionValidator

    {
        /// <summary>
        /// The injected validator alone decides the outcome; this class only adapts the call
        /// arguments into a model.
        /// </summary>
        private readonly IValidator<TransitionModel> _validator;

        public StateTransitionValidator(IValidator<TransitionModel> validator)
        {
            _validator = validator;
        }

        /// <summary>
        /// On success the method simply returns. A disallowed move surfaces as the
        /// ValidationException thrown by ValidateAndThrow. Because publishDateTime defaults to
        /// null, callers that omit it cannot move Cancelled to ScheduledPublication.
        /// </summary>
        public void ValidateTransition(ApprovalState oldState, ApprovalState newState, bool publishImmediately, DateTime? publishDateTime = null)
        {

            var model = new TransitionModel
            {
                OldState = oldState,
                NewState = newState,
                PublishImmediately = publishImmediately,
                PublishDateTime = publishDateTime
            };

            _validator.ValidateAndThrow(model);
        }




        /// <summary>
        /// Carries both states and the publication data together, so that one rule can judge them
        /// as a unit.
        /// </summary>
        public class TransitionModel
        {
            public ApprovalState OldState { get; set; }
            public ApprovalState NewState { get; set; }

            public bool PublishImmediately { get; set; }

            public DateTime? PublishDateTime { get; set; }
        }
    }


    public class TransitionModelValidator : AbstractValidator<StateTransitionValidator.TransitionModel>
    {
        public TransitionModelValidator(IStringLocalizer<SharedResource> localizer)
        {
            // The rule targets the whole model rather than one property, because validity depends
            // on both states and the date together. Any failure reports the message looked up
            // under the InvalidStateTransition key.
            RuleFor(x => x)
                .Must(IsValidTransition)
                .WithMessage(localizer["InvalidStateTransition"]); // مفتاح ترجمة للرسالة الافتراضية
        }

        /// <summary>
        /// Worked cases: Draft to InEditing returns true. Approval to Published returns false
        /// because Published is not in Approval's list. Cancelled to ScheduledPublication returns
        /// true only when PublishDateTime is set, so a null date gives false. A state missing from
        /// the switch falls to the discard arm and is rejected.
        /// </summary>
        private bool IsValidTransition(StateTransitionValidator.TransitionModel model)
        {
            // Each old state allows only the new states listed for it. No state may move to
            // itself, and any unlisted state allows nothing. Cancelled may go to
            // ScheduledPublication only when a PublishDateTime is given.
            return model.OldState switch
            {
                // Draft (1) → InEditing (3)
                ApprovalState.Draft => model.NewState == ApprovalState.InEditing,

                // InEditing (3) → Approval (2)
                ApprovalState.InEditing => model.NewState == ApprovalState.Approval,

                // Approval (2) → InEditing (3), NeedsRevision (4), Approved (5), Cancelled (9), Overdue (10)
                ApprovalState.Approval => model.NewState == ApprovalState.InEditing ||
                                         model.NewState == ApprovalState.NeedsRevision ||
                                         model.NewState == ApprovalState.Approved ||
                                         model.NewState == ApprovalState.Cancelled ||
                                         model.NewState == ApprovalState.Overdue,

                // Approved (5) → Published (7), ScheduledPublication (8), NeedsRevision (4), InEditing (3), as the state machine allows
                ApprovalState.Approved => model.NewState is ApprovalState.Published or ApprovalState.ScheduledPublication
                                          or ApprovalState.NeedsRevision or ApprovalState.InEditing,

                // NeedsRevision (4) → InEditing (3)
                ApprovalState.NeedsRevision => model.NewState == ApprovalState.InEditing,

                // Cancelled (9) → Published (7)/ScheduledPublication(8)/InEditing
                ApprovalState.Cancelled => model.NewState == ApprovalState.Published
                                          || (model.NewState == ApprovalState.ScheduledPublication && model.PublishDateTime != null)
                                          || model.NewState == ApprovalState.InEditing,

                // Published (7)  → InEditing (3)
                ApprovalState.Published => model.NewState == ApprovalState.InEditing,

                // ScheduledPublication (8) → Published (7), Cancelled (9)
                ApprovalState.ScheduledPublication => model.NewState == ApprovalState.Published
                                                  || model.NewState == ApprovalState.Cancelled,

                // Overdue (10) → InEditing (3), Approval (2)
                ApprovalState.Overdue => model.NewState == ApprovalState.InEditing || model.NewState == ApprovalState.Approval,

                ApprovalState.New => model.NewState == ApprovalState.InEditing,

                _ => false
            };
        }
    }
}
