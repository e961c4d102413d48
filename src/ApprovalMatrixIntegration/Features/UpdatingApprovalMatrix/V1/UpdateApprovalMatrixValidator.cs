/*
 * Requires a non-empty Id on update commands; all other fields go unchecked here.
 */
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1;

public class UpdateApprovalMatrixValidator : AbstractValidator<UpdateApprovalMatrix>
{
    public UpdateApprovalMatrixValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Id is required!");
    }
}
