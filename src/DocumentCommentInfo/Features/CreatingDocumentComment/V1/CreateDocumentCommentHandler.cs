/*
 * Handles the create command. It resolves the document code to its document row and refuses an Id
 * that is already stored. It then adds a new comment entity that carries the document's numeric
 * id. A created domain event mapped from that entity is attached to it, and the mapped result is
 * returned. The entity is only added to the context here, so the insert and its event take effect
 * when the context is saved.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentsCommentInfo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace CustomSharedLib.DocumentCommentInfo.Features.CreatingDocumentComment.V1;

public class CreateDocumentCommentHandler
    : ICommandHandler<CreateDocumentComment, DocumentCommentResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<CreateDocumentCommentHandler> _logger;
    private readonly IMapper _mapper;

    public CreateDocumentCommentHandler(IDbContext context,
        ILogger<CreateDocumentCommentHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<DocumentCommentResult> Handle(CreateDocumentComment request, CancellationToken cancellationToken)
    {
        _ = Guard.Against.Null(request, nameof(request));

        // If several documents share a code, the first row the query returns is used; an unknown
        // code ends with a 400-coded ValidationException.
        var docResult = await _context.Set<Documents>().Where(x => x.DocCode == request.docCode).FirstOrDefaultAsync();
        int sourceDocId = 0;
        if (docResult == null)
        {
            throw new ValidationException("This docCode is invalid", StatusCodes.Status400BadRequest);
        }
        else
        {
            // sourceDocId stays 0 only on the path that throws, so the new comment always gets a
            // real document id.
            sourceDocId = docResult.Id;
        }

        // If a comment with request.Id is already stored, the create stops with a 409-coded
        // exception.
        var resEntity = await _context.Set<DocumentsComments>().FindAsync(new object[] { request.Id }, cancellationToken);
        if (resEntity != null)
            throw new ConflictException("RECORD ALREADY EXISTS " + request.Id);

        var newComment = new DocumentsComments()
        {
            Id = request.Id,
            DocCode = request.docCode,
            Comment = request.comment,
            RecordId = request.recordId,
            DocumentId = sourceDocId,
            Notes = (request.notes ?? "")
        };
        var entry = await _context.Set<DocumentsComments>().AddAsync(newComment);
        // The event is mapped from the tracked entity after it is added, so it carries the same
        // values as the new row, including the defaulted notes.
        var localEvent = _mapper.Map<DocumentCommentCreatedDomainEvent>(entry.Entity);
        entry.Entity.AddDomainEvent(localEvent);
        // The caller receives the mapped entity, not a value read back from the database.
        return _mapper.Map<DocumentCommentResult>(entry.Entity);
    }
}
