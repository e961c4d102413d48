/*
 * Paged-request validator with no rules, so every request passes validation.
 */
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1;
public class GetPageApprovalMatrixValidator : AbstractValidator<GetPageApprovalMatrix>
{
    public GetPageApprovalMatrixValidator()
    {
    }
}
