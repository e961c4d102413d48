/*
 * Answers the list query for one document code. Every returned comment must match docCode. When
 * Ids is given, it alone picks the rows and recordId and search are ignored; otherwise recordId
 * and search narrow the list only when they are set. The result then passes through the grpc
 * filters, the older filter map and the orders, and each entity is mapped to
 * DocumentCommentResult.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.DocumentsCommentInfo.Models;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.DocumentCommentInfo.Features.GettingAllDocumentComments.V1;
public class GetAllDocumentCommentsHandler :
    IQueryHandler<GetAllDocumentComments, GetAllDocumentCommentsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDocumentCommentsHandler> _logger;

    public GetAllDocumentCommentsHandler(IDbContext context,
        ILogger<GetAllDocumentCommentsHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetAllDocumentCommentsResult> Handle(GetAllDocumentComments request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllDocumentComments), request);
        _ = Guard.Against.Null(request, nameof(request));

        // Example: Ids ["a"] with search "x" returns only comment "a" under docCode, whatever its
        // text; with Ids null, a recordId of Guid.Empty and an empty search, every comment under
        // docCode is returned.
        var result = await _context.Set<DocumentsComments>()
                .Where(x =>
                    x.DocCode == request.docCode &&
                    ((request.Ids != null)
                     ? request.Ids.Contains(x.Id.ToString())
                     : ((request.recordId == null || request.recordId == Guid.Empty || x.RecordId == request.recordId) &&
                         (string.IsNullOrEmpty(request.search) || x.Comment.Contains(request.search))))

                 ).ApplyFilters(request.grpcReq?.FiltersV3).ApplyFilters<DocumentsComments, Guid>(request.grpcReq?.Filters ?? new Google.Protobuf.Collections.MapField<string, CommonPropFilterItemDto>(), _logger).ApplyOrders<DocumentsComments, Guid>(request.grpcReq?.Orders ?? new Google.Protobuf.Collections.MapField<string, CommonPropOrderValue>(), _logger)
            .ToListAsync();

        // Rows keep the order the applied orders produce, and an empty list is returned when
        // nothing matches.
        return new GetAllDocumentCommentsResult(
            (from f in result
             select _mapper.Map<DocumentCommentResult>(f
                )).ToList()
            );
    }
}
