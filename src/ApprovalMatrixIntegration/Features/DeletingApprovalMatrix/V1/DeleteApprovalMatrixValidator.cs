/*
 * Requires a non-empty id. For a Guid, NotEmpty rejects Guid.Empty, so the all-zero value fails.
 */
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.DeletingApprovalMatrix.V1;

public class DeleteApprovalMatrixValidator : AbstractValidator<DeleteApprovalMatrix>
{
    public DeleteApprovalMatrixValidator()
    {

        RuleFor(x => x.id)
        .NotEmpty().WithMessage("Id is required!");

    }
}
