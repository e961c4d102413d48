/*
 * Returns one page of DocumentsPrints rows for a document code, together with paging totals. The
 * rows are narrowed by record id, note text and optional gRPC filters and orders. The endpoint
 * validates the request, then sends it through Mediator to GetPageDocumentPrintsHandler. The
 * handler counts all matching rows, loads only the requested page and maps each row to
 * DocumentPrintResult.
 */
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.DocumentPrintInfo.Models;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DocumentPrintInfo.Features.GettingPageDocumentPrints.V1;

public record GetPageDocumentPrintsResult(
    List<DocumentPrintResult> Items,
    App.Grpc.Protobuf.Common.v1.DTO.CommonPageInfoResDto PageInfo);

public class GetPageDocumentPrintsValidator : AbstractValidator<GetPageDocumentPrints>
{
    /// <summary>
    /// No rules are defined, so validation always succeeds and the endpoint always forwards the
    /// request.
    /// </summary>
    public GetPageDocumentPrintsValidator()
    {
    }
}

public class GetPageDocumentPrintsHandler : IQueryHandler<GetPageDocumentPrints, GetPageDocumentPrintsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetPageDocumentPrintsHandler> _logger;

    public GetPageDocumentPrintsHandler(IDbContext context, ILogger<GetPageDocumentPrintsHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetPageDocumentPrintsResult> Handle(GetPageDocumentPrints request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetPageDocumentPrints), request);

        // Page values come from grpcReq; a missing request or a zero page size gives 10 rows per
        // page, and a page index below 1 becomes 1, so pages are numbered from 1.
        var pageSize = (request.grpcReq?.PageSize ?? 0);
        var pageIndex = (request.grpcReq?.PageIndex ?? 0);
        pageSize = pageSize == 0 ? 10 : pageSize;
        pageIndex = pageIndex > 0 ? pageIndex : 1;

        // A null or Guid.Empty recordId and an empty search each drop their condition; Filters and
        // Orders fall back to empty maps when grpcReq is null, and the query is only built here,
        // not run.
        var query = _context
            .Set<DocumentsPrints>()
            .Where(x => x.DocCode == request.docCode
                        && ((request.recordId == null || request.recordId == Guid.Empty) ||
                            x.RecordId == request.recordId)
                        && (string.IsNullOrEmpty(request.search) || x.Notes.Contains(request.search!))
            )
            .ApplyFilters( request.grpcReq?.FiltersV3 )
            .ApplyFilters( request.grpcReq?.Filters ?? new MapField<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropFilterItemDto>(),_logger)
            .ApplyOrders(request.grpcReq?.Orders ?? new MapField<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropOrderValue>(),_logger);

        // The count runs on the filtered query before Skip and Take, so TotalItems covers every
        // match, not just this page.
        var totalCount = await query.CountAsync();
        // For example, pageIndex 3 with pageSize 10 skips 20 rows; with 25 matches it returns the
        // last 5.
        var Items = (await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync())
            .Select(f =>
            {
                return _mapper.Map<DocumentPrintResult>(f);
            }).ToList();

        // Decimal division keeps the fraction so Ceiling rounds a partial page up: 25 rows at 10
        // per page gives 2.5 and TotalPages 3, while no matches gives 0.
        decimal pageCount = ((decimal)totalCount) / ((decimal)pageSize);
        return new GetPageDocumentPrintsResult(Items, new App.Grpc.Protobuf.Common.v1.DTO.CommonPageInfoResDto
        {
            PageSize = pageSize,
            PageIndex = pageIndex,
            TotalItems = totalCount,
            TotalPages = (int)Math.Ceiling(pageCount)
        });
    }
}


[Route("api/{__tenant__}/x/GetPageDocumentPrints/v1")]
[ModuleApiController("x")]
public class GetPageDocumentPrintsEndpoint : ServiceControllerBase
{
    public GetPageDocumentPrintsEndpoint(ILogger<GetPageDocumentPrintsEndpoint> logger) :
        base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetPageDocumentPrints request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        var validationResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDocumentPrints>>()
            .ValidateAsync(request, cancellationToken);
        if (!validationResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validationResult);
            validationResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }


        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
