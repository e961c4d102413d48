/*
 * Has no rules, so validation of the list request always passes.
 */
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;

public class GetAllApprovalMatrixValidator : AbstractValidator<GetAllApprovalMatrix>
{
    public GetAllApprovalMatrixValidator() { }
}
