/*
 * Carries a new comment for one record under a document code; the validator requires the code, the
 * record id and the text, and leaves notes optional.
 */
namespace CustomSharedLib.DocumentCommentInfo.Features.CreatingDocumentComment.V1;

public record CreateDocumentComment(
    string docCode,
    Guid recordId,
    string comment,
    string notes
    ) : ICommand<DocumentCommentResult>
{
    /// <summary>
    /// Defaults to a new Guid for each instance; the handler uses it as the new row's key and
    /// rejects a value that is already stored.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}

public class CreateDocumentCommentValidator
    : AbstractValidator<CreateDocumentComment>
{
    public CreateDocumentCommentValidator()
    {
        RuleFor(x => x.docCode)
            .NotEmpty().WithMessage("docCode must not be null");
        RuleFor(x => x.recordId)
            .NotEmpty().WithMessage("recordId must not be null");
        RuleFor(x => x.comment)
            .NotEmpty().WithMessage("comment must not be null");
    }
}
