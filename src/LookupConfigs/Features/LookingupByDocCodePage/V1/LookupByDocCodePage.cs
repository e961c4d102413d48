/*
 * Defines a lookup query keyed by document code, along with its validator, handler and HTTP
 * endpoint. The endpoint validates the request body and returns 400 with validation problem
 * details on failure. Otherwise it sends the query through Mediator and returns the handler's
 * result as JSON. The handler forwards docCode, Ids and the optional paging, search, filter and
 * order fields to ICustomEntityLookup.GetCustomLookupByDocCode.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.Interceptors;

namespace CustomSharedLib.LookupConfigs.Features.LookingupByDocCodePage.V1;
public record LookupByDocCodePage(string docCode, List<string> Ids)
    : IQuery<GetPageCustomLookupResult>
{
    /// <summary>
    /// Optional; when null, the search text, page index and page size are passed as null, and the
    /// filters and orders are passed as empty maps.
    /// </summary>
    public CommonGetPageReqDto? grpcReq { get; set; }
}

public class LookupByDocCodePageValidator : AbstractValidator<LookupByDocCodePage>
{
    public LookupByDocCodePageValidator()
    {
        // Only docCode is checked, so an empty string passes NotNull and Ids may be null.
        RuleFor(x => x.docCode).NotNull()
            .WithMessage("docCode is required!");
    }
}
public class LookupByDocCodePageHandler : IQueryHandler<LookupByDocCodePage, GetPageCustomLookupResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<LookupByDocCodePageHandler> _logger;
    private readonly ICustomEntityLookup _entityLookup;
    public LookupByDocCodePageHandler(IDbContext context, ILogger<LookupByDocCodePageHandler> logger, IMapper mapper
        , ICustomEntityLookup entityLookup)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _entityLookup = entityLookup;
    }

    public async Task<GetPageCustomLookupResult> Handle(LookupByDocCodePage request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(LookupByDocCodePage), request);
        // The null-coalescing on Filters and Orders means the lookup always receives a map, even
        // when grpcReq is absent.
        return await _entityLookup.GetCustomLookupByDocCode(
                request.docCode,
                _logger,
                request.Ids,
                request.grpcReq?.Search,
                request.grpcReq?.Filters
                    ?? new Google.Protobuf.Collections.MapField<string, CommonPropFilterItemDto>()
                    ,
                request.grpcReq?.Orders
                    ?? new Google.Protobuf.Collections.MapField<string, CommonPropOrderValue>()
                    ,
                request.grpcReq?.PageIndex,
                request.grpcReq?.PageSize
                );
    }
}
[Route("api/{__tenant__}/x/LookupByDocCodePage/v1")]
    [ModuleApiController("x")]
    public class LookupByDocCodePageEndpoint : ServiceControllerBase
    {
        public LookupByDocCodePageEndpoint(ILogger<LookupByDocCodePageEndpoint> logger) : base(logger)
        {
            
        }

        [HttpGet]
        public async Task<IResult> Get(string __tenant__,[FromBody] LookupByDocCodePage request,CancellationToken cancellationToken)
        {
            _logger.LogInformation("API REQ {Endpoint}, {tenant}",HttpContext.Request.Path,__tenant__);

            // The validator is resolved from the request's services on each call instead of being
            // injected.
            var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<LookupByDocCodePage>>().ValidateAsync(request, cancellationToken);
            if (!validResult.IsValid)
            {
                _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path,validResult);
                // Copies each validation failure into ModelState so ValidationProblemDetails lists
                // them per property.
                validResult.AddToModelState(ModelState);
                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }
            // Mediator is supplied by ServiceControllerBase and dispatches to
            // LookupByDocCodePageHandler.
            var result = await Mediator.Send(request,cancellationToken);
            return Results.Json(result);   
        }
        
    }
