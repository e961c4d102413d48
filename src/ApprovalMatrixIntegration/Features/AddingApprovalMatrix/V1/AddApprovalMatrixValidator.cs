/*
 * Checks an add command before it is handled. Only four text fields are required.
 */
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.AddingApprovalMatrix.V1;

public class AddApprovalMatrixValidator : AbstractValidator<AddApprovalMatrix>
{
    public AddApprovalMatrixValidator()
    {

        // NotNull accepts an empty string, and Amount, Url and Notes are never checked.
        RuleFor(x => x.ModelName)
        .NotNull().WithMessage("ModelName is required!");

        RuleFor(x => x.ApprovalDefinitionId)
        .NotNull().WithMessage("ApprovalDefinitionId is required!");

        RuleFor(x => x.Subject)
        .NotNull().WithMessage("Subject is required!");

        RuleFor(x => x.Details)
        .NotNull().WithMessage("Details is required!");

    }
}
