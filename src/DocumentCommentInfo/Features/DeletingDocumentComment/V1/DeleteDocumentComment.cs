/*
 * Command naming a comment to delete by Id; its validator has no rules, so any Id, Guid.Empty
 * included, reaches the handler.
 */
namespace CustomSharedLib.DocumentCommentInfo.Features.DeletingDocumentComment.V1;

public record DeleteDocumentComment(
    Guid Id)
    : ICommand<DocumentCommentResult>;
public class DeleteDocumentCommentValidator :
    AbstractValidator<DeleteDocumentComment>
{
    public DeleteDocumentCommentValidator()
    {
    }
}
