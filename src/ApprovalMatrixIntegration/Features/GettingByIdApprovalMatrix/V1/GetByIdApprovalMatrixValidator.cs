/*
 * Rejects by-id requests whose Id is empty, such as Guid.Empty, with the message shown.
 */
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingByIdApprovalMatrix.V1;

public class GetByIdApprovalMatrixValidator : AbstractValidator<GetByIdApprovalMatrix>
{
    public GetByIdApprovalMatrixValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Id is required!");

    }
}
