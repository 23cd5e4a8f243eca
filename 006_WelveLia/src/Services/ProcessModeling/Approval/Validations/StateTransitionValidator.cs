using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.Localization;
using WelveLia.Shared.Enums;
using System;

namespace WelveLia.Services.ProcessModeling.Approval.Validations
{
    public class StateTransitionValidator : IStateTransitionValidator

    {
        private readonly IValidator<TransitionModel> _validator;

        public StateTransitionValidator(IValidator<TransitionModel> validator)
        {
            _validator = validator;
        }

        /// <summary>
        /// publishDateTime defaults to null, so Cancelled to PublishedScheduled fails unless a date
        /// is passed.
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

            // Throws FluentValidation's ValidationException with the localized message when the
            // transition is not allowed, and returns normally otherwise.
            _validator.ValidateAndThrow(model);
        }




        /// <summary>
        /// Bundles both states and the publish data so one validator can judge them together.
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
            // The rule covers the whole model, so every refused pair gets the same
            // InvalidStateTransition message, which does not name the states.
            RuleFor(x => x)
                .Must(IsValidTransition)
                .WithMessage(localizer["InvalidStateTransition"]); // مفتاح ترجمة للرسالة الافتراضية
        }

        private bool IsValidTransition(StateTransitionValidator.TransitionModel model)
        {
            // Each old state allows only the new states listed for it. No state may move to
            // itself, and Deleted and any unlisted state allow nothing. Cancelled may go to
            // PublishedScheduled only when a PublishDateTime is given.
            return model.OldState switch
            {
                // Draft (0) → InProgress (3)
                ApprovalState.Draft => model.NewState == ApprovalState.InProgress,

                // InProgress (3) → Pending (2)
                ApprovalState.InProgress => model.NewState == ApprovalState.Pending,

                // Pending (2) → InProgress (3), Rejected (4), Cancelled (5), PublishedClosed (10)
                ApprovalState.Pending => model.NewState == ApprovalState.InProgress ||
                                         model.NewState == ApprovalState.Rejected ||
                                         model.NewState == ApprovalState.Cancelled ||
                                         model.NewState == ApprovalState.PublishedClosed,

                // Rejected (4) → InProgress (3)
                ApprovalState.Rejected => model.NewState == ApprovalState.InProgress,

                // Cancelled (5) → Published (7)/PublishedScheduled(8)/InProgress
                ApprovalState.Cancelled => model.NewState == ApprovalState.Published
                                          || (model.NewState == ApprovalState.PublishedScheduled && model.PublishDateTime != null)
                                          || model.NewState == ApprovalState.InProgress,

                // Published (7)  → InProgress (3)
                ApprovalState.Published => model.NewState == ApprovalState.InProgress,

                // PublishedScheduled (8) → Published (7), Cancelled (5)
                ApprovalState.PublishedScheduled => model.NewState == ApprovalState.Published
                                                  || model.NewState == ApprovalState.Cancelled,

                // PublishedClosed (10) → InProgress (3), Pending (2)
                ApprovalState.PublishedClosed => model.NewState == ApprovalState.InProgress || model.NewState == ApprovalState.Pending,

                // Deleted (9): no allowed transitions
                ApprovalState.Deleted => false,
                ApprovalState.New => model.NewState == ApprovalState.InProgress,

                _ => false
            };
        }
    }
}
