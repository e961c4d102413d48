/*
 * Fetches one module parameter by its Guid key or, if the text is not a Guid, by its ParamId. The
 * endpoint checks the request with the registered validator and then sends it through the mediator
 * to the handler. The handler loads the row and its options untracked and maps it to a result.
 * When the row names an option source document type, the handler also passes that result to the
 * parameter service.
 */
using BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ModuleParameterInfo.Features.GettingByIdModuleParameter.V1;


/// <summary>
/// Id may hold either a Guid string or a ParamId, and the handler picks the key by whether the text
/// parses as a Guid.
/// </summary>
public record GetByIdModuleParameter(string Id, bool? WithOptions = false)
    : IQuery<ModuleParameterResult>;

public class GetByIdModuleParameterValidator : AbstractValidator<GetByIdModuleParameter>
{
    public GetByIdModuleParameterValidator()
    {
        // Only null is rejected here, so an empty string passes and is then looked up as a
        // ParamId.
        RuleFor(x => x.Id)
            .NotNull()
            .WithMessage("Id is required!");



    }

}

public class GetByIdModuleParameterHandler(IDbContext context, ILogger<GetByIdModuleParameterHandler> logger, IMapper mapper
    , IModuleParameterService moduleParameterService
    )
    : IQueryHandler<GetByIdModuleParameter, ModuleParameterResult>
{
    private readonly IMapper _mapper = mapper;
    private readonly IDbContext _context = context;
    private readonly ILogger<GetByIdModuleParameterHandler> _logger = logger;
    private readonly IModuleParameterService _moduleParameterService = moduleParameterService;

     public async Task<ModuleParameterResult> Handle(GetByIdModuleParameter request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}"
             , nameof(GetByIdModuleParameter), request);
        Guard.Against.Null(request, nameof(request));

        Guid Id = Guid.Empty;
        // TryParse leaves Id as Guid.Empty on failure, so "abc" is matched against ParamId while a
        // Guid string is matched against the primary key.
        Guid.TryParse(request.Id, out Id);

        var result = await _context.Set<ModuleParameters>()
                .Include(f => f.ParameterOptions)
                .Where( x => Id == Guid.Empty ? x.ParamId == request.Id  : x.Id == Id)
                .AsNoTracking()
                .FirstOrDefaultAsync();

        // If neither key matches, a NotFoundException carrying the requested Id is thrown.
        if(result == null)
            throw new NotFoundException( $"RECORD NOT FOUND " + request.Id);

        var dto = _mapper.Map<ModuleParameterResult>(result);

        // Only rows with an option source document type go to the service, and its return value is
        // not used here.
        if(result.OptionSourceDocType != null)
            _moduleParameterService.GetParamOptionFromSourceDocType(dto, false);

        return dto;

            
       
    }
}


[Route("api/{__tenant__}/x/GetByIdModuleParameter/v1")]
[ModuleApiController("x")]
public class GetByIdModuleParameterEndpoint(ILogger<GetByIdModuleParameterEndpoint> logger) : ServiceControllerBase(logger)
{


     [HttpGet]     
     public async Task<IResult> Get(string __tenant__, [FromBody] GetByIdModuleParameter request,

     CancellationToken cancellationToken)
    {
         _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
         
          
          // Validation runs before dispatch, and a failure returns 400 with the validator's errors
          // in a ValidationProblemDetails, so the handler never runs.
          var result = await HttpContext.RequestServices
                            .GetRequiredService<IValidator<GetByIdModuleParameter>>()
                            .ValidateAsync(request, cancellationToken);
            
            if (!result.IsValid)
            {

                _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}",
                    HttpContext.Request.Path, result);
                result.AddToModelState(ModelState);
                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }

            // The mediator routes the query to GetByIdModuleParameterHandler, and the mapped
            // result is written as JSON.
            return Results.Json(await Mediator.Send(request, cancellationToken));


     }

}
