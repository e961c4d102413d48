/*
 * Returns every DocumentsPrints row for one document code, without paging. The rows are either a
 * chosen set picked by id, or all rows narrowed by record and note text. The endpoint validates
 * the request body with GetAllDocumentPrintsValidator, then sends the query through Mediator to
 * GetAllDocumentPrintsHandler. The handler builds one database query, applies the optional gRPC
 * filters and orders, loads the rows and maps each one to DocumentPrintResult.
 */
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.DocumentPrintInfo.Models;
using Ardalis.GuardClauses;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DocumentPrintInfo.Features.GettingAllDocumentPrints.V1;

/// <summary>
/// When Ids is non-null it decides the selection on its own, and recordId and search are ignored;
/// grpcReq carries the optional filters and orders and may be left null.
/// </summary>
public record GetAllDocumentPrints(string docCode, Guid? recordId, List<string>? Ids, string search = "") : IQuery<GetAllDocumentPrintsResult>
{
    public App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto? grpcReq { get; set; }
}

public record GetAllDocumentPrintsResult(
    List<DocumentPrintResult> Items);

public class GetAllDocumentPrintsValidator : AbstractValidator<GetAllDocumentPrints>
{
    public GetAllDocumentPrintsValidator()
    {
        // Only docCode is checked, and only for null; an empty string passes and then matches rows
        // whose DocCode is empty.
        RuleFor(x => x.docCode).NotNull().WithMessage("{PropertyName} is required!");
    }
}

public class GetAllDocumentPrintsHandler : IQueryHandler<GetAllDocumentPrints, GetAllDocumentPrintsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDocumentPrintsHandler> _logger;

    public GetAllDocumentPrintsHandler(IDbContext context, ILogger<GetAllDocumentPrintsHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetAllDocumentPrintsResult> Handle(GetAllDocumentPrints request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllDocumentPrints), request);
        Guard.Against.Null(request, nameof(request));

        // Rows must match docCode; with Ids set, a row passes only if its Id as a string is in the
        // list, so an empty non-null list returns nothing; otherwise a null or Guid.Empty recordId
        // and an empty search each drop their condition. Filters and Orders fall back to empty
        // maps when grpcReq is null, while FiltersV3 is passed as is.
        var Items = (await
            _context.Set<DocumentsPrints>()
                .Where(x => x.DocCode == request.docCode 
                // items via id to re-print
                && (request.Ids != null ? request.Ids.Contains(x.Id.ToString()) :
                    ((request.recordId == null || request.recordId == Guid.Empty) || x.RecordId == request.recordId)
                        && (string.IsNullOrEmpty(request.search) ||  x.Notes.Contains(request.search))
                    )
                )
                .ApplyFilters( request.grpcReq?.FiltersV3 )
                .ApplyFilters( request.grpcReq?.Filters ?? new MapField<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropFilterItemDto>(),_logger)
                .ApplyOrders(request.grpcReq?.Orders ?? new MapField<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropOrderValue>(),_logger)
                .ToListAsync())
            .Select(f =>
            {
                // Mapping runs in memory after ToListAsync, once per loaded row.
                return _mapper.Map<DocumentPrintResult>(f);
            }).ToList();


        return new GetAllDocumentPrintsResult(Items);
    }
}


[Route("api/{__tenant__}/x/GetAllDocumentPrints/v1")]
[ModuleApiController("x")]
public class GetAllDocumentPrintsEndpoint : ServiceControllerBase
{
    public GetAllDocumentPrintsEndpoint(ILogger<GetAllDocumentPrintsEndpoint> logger) :
        base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllDocumentPrints request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        var validationResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllDocumentPrints>>()
            .ValidateAsync(request, cancellationToken);
        // An invalid request stops here with a 400 that carries the validation errors, so the
        // handler never runs.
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
