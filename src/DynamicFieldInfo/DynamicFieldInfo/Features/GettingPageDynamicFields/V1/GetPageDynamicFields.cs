/*
 * Serves a tenant-scoped GET route that returns a page of dynamic fields. The endpoint runs the
 * registered FluentValidation validator on the bound request and answers 400 with validation
 * problem details when it fails. Otherwise it sends the request through the mediator to the
 * handler. The handler logs the query and hands the request's grpcReq paging object and Ids list
 * to the shared dynamic-field service. The service's result comes back unchanged as JSON.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Web;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation.Results;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingPageDynamicFields.V1;

public record GetPageDynamicFields(List<string> Ids = null, string search = "") : IQuery<GetPageDynamicFieldsResult>
{
    /// <summary>
    /// This paging request is passed straight to the service; it is a settable property outside the
    /// positional parameters, so it is filled from the body alongside Ids.
    /// </summary>
    public CommonGetPageReqDto grpcReq { get; set; }
}

public class GetPageDynamicFieldsValidator : AbstractValidator<GetPageDynamicFields>
{
    public GetPageDynamicFieldsValidator()
    {
    }
}
public class GetPageDynamicFieldsHandler : IQueryHandler<GetPageDynamicFields,GetPageDynamicFieldsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetPageDynamicFieldsHandler> _logger;
    private readonly ISharedLibDynamicFieldService _dynamicField;

    public GetPageDynamicFieldsHandler(IDbContext context, ILogger<GetPageDynamicFieldsHandler> logger, IMapper mapper,
             ISharedLibDynamicFieldService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<GetPageDynamicFieldsResult> Handle(GetPageDynamicFields request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetPageDynamicFields", request);
        // Ids defaults to null when the body omits it, and the service receives it as is, together
        // with grpcReq, which may also be null if the body leaves it out.
        return await _dynamicField.GetPageDynamicFields(request.grpcReq,request.Ids);
    }
}

#region Endpoint
[ModuleApiController("x")]
[Route("api/" + "{__tenant__}" + "/x/" + "GetPageDynamicFields"+ "/v1")]
public class GetPageDynamicFieldsEndpoint : ServiceControllerBase
{
    public GetPageDynamicFieldsEndpoint(ILogger<GetPageDynamicFieldsEndpoint> logger) : base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string? __tenant__,[FromBody]GetPageDynamicFields request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path,__tenant__);
        // The validator is resolved per request from the request's service provider rather than
        // injected, so whatever IValidator registration exists for this type decides the outcome.
        ValidationResult valid = await HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDynamicFields>>()
            .ValidateAsync(request, cancellationToken);

        if (!valid.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valid);
            // Copies each validation failure into ModelState so the ValidationProblemDetails body
            // lists the errors keyed by property name.
            ModelState.AddToModelState(valid);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
#endregion
