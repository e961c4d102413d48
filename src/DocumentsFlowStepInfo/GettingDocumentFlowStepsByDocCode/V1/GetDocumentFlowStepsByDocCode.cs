/*
 * Query asking for the flow steps of one document code, plus a FluentValidation validator for it.
 */
using CustomSharedLib.DocumentsFlowStepInfo.Features;

namespace CustomSharedLib.DocumentsFlowStepInfo.GettingDocumentFlowStepsByDocCode.V1;

public record GetDocumentFlowStepsByDocCode(string docCode) : IQuery<DocumentFlowStepslistResult>;



public class
    GetDocumentFlowStepsByDocCodeValidator : AbstractValidator<GetDocumentFlowStepsByDocCode>
{
    public GetDocumentFlowStepsByDocCodeValidator()
    {
        // NotEmpty rejects null, empty or whitespace-only codes, and the placeholder is filled
        // with the property name.
        RuleFor(x => x.docCode).NotEmpty()
            .WithMessage("{PropertyName} is required!");
        
    }
}
