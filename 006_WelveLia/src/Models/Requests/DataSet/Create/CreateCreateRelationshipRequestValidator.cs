/*
 * Validates a relationship-creation request. Both dataset ids and both field lists must be
 * non-empty, and the parent and child field lists must match in length. A ManyToMany link also
 * needs a relation dataset whose parent and child field lists, like the main parent and child
 * lists, hold exactly one field each.
 */
using System;
using FluentValidation;

namespace WelveLia.Models.Requests.DataSet.Create;
public class CreateCreateRelationshipRequestValidator : AbstractValidator<CreateRelationshipRequest>
{
	public CreateCreateRelationshipRequestValidator()
	{
		RuleFor(x => x.ParentDataSetId).NotEmpty();
		RuleFor(x => x.ParentFields).NotEmpty();
		RuleFor(x => x.ChildDataSetId).NotEmpty();
		RuleFor(x => x.ChildFields).NotEmpty();

        RuleFor(x => x.RelationshipType).IsInEnum();

		// Rules in this block run only for ManyToMany. For example, ParentFields and ChildFields
		// of two ids each pass for OneToMany but fail here, because every key list must then hold
		// exactly one field.
		When(x => x.RelationshipType == Domain.ProcessModeling.Enums.ModelRelationshipType.ManyToMany, () =>
		{
            RuleFor(x => x.RelationDatasetId).NotEmpty().WithMessage("RelationDatasetId must be provided for ManyToMany relationship.");
            RuleFor(x => x.RelationDatasetParentFields).NotEmpty().WithMessage("RelationDatasetParentFieldId must be provided for ManyToMany relationship.");
            RuleFor(x => x.RelationDatasetChildFields).NotEmpty().WithMessage("RelationDatasetChildFieldId must be provided for ManyToMany relationship.");
            // If both lists are null, both sides are null and compare equal, so a missing list is
            // reported only by the NotEmpty rules.
            RuleFor(x => x).Must(x => x.RelationDatasetParentFields?.Count == x.RelationDatasetChildFields?.Count)
                .WithMessage("RelationDatasetParentFieldIds and RelationDatasetChildFieldIds must have the same length.");
            RuleFor(x => x).Must(x => x.RelationDatasetParentFields?.Count == 1 && x.RelationDatasetChildFields?.Count == 1)
                .WithMessage("RelationDatasetParentFieldIds and RelationDatasetChildFieldIds must have not composite key.");
            RuleFor(x => x).Must(x => x.ParentFields?.Count == 1 && x.ChildFields?.Count == 1)
                .WithMessage("ParentFieldIds and ChildFieldIds must have not composite key.");
		});

		// Applies to every relationship type. A null list on one side compares null with a number
		// and fails, while two nulls pass and are left to NotEmpty.
		RuleFor(x => x).Must(x => x.ParentFields?.Count == x.ChildFields?.Count)
			.WithMessage("ParentFieldIds and ChildFieldIds must have the same length.");
	}
}
