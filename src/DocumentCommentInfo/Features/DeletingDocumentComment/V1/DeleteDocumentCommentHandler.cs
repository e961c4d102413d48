/*
 * Handles the delete command. It finds the comment by primary key and throws a 404-coded
 * NotFoundException if the comment is absent. Otherwise it marks the comment removed in the
 * context, attaches a deleted domain event mapped from it, and returns its mapped values.
 */
using CustomSharedLib.DocumentsCommentInfo.Models;
namespace CustomSharedLib.DocumentCommentInfo.Features.DeletingDocumentComment.V1;

public class DeleteDocumentCommentHandler
    : ICommandHandler<DeleteDocumentComment, DocumentCommentResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<DeleteDocumentCommentHandler> _logger;
    private readonly IMapper _mapper;

    public DeleteDocumentCommentHandler(IDbContext context,
        ILogger<DeleteDocumentCommentHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<DocumentCommentResult> Handle(DeleteDocumentComment request, CancellationToken cancellationToken)
    {
        _ = Guard.Against.Null(request, nameof(request));
        var resEntity = await _context.Set<DocumentsComments>().FindAsync(new object[] { request.Id }, cancellationToken);
        if (resEntity == null)
            throw new NotFoundException("RECORD NOT FOUND " + request.Id, StatusCodes.Status404NotFound);
        // Remove only marks the entity deleted, so the row goes when the context is saved.
        _context.Set<DocumentsComments>().Remove(resEntity);
        // The entity's values stay readable after Remove, so the event and the result still carry
        // the deleted comment's data.
        var localEvent = _mapper.Map<DocumentCommentDeletedDomainEvent>(resEntity);
        resEntity.AddDomainEvent(localEvent);
        return _mapper.Map<DocumentCommentResult>(resEntity);
    }
}
