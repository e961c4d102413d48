/*
 * Serves one dynamic field by id over HTTP. The endpoint resolves the registered validator, checks
 * the query bound from the request body and returns 400 with problem details on failure. Otherwise
 * it sends the query through Mediator to the handler, which rejects an empty Guid and delegates
 * the lookup to the shared dynamic field service. The tenant route value is only logged here.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingByIdDynamicField.V1;

public record GetByIdDynamicField(Guid Id) : IQuery<DynamicFieldResult>;

public class GetByIdDynamicFieldValidator
    : AbstractValidator<GetByIdDynamicField>
{
    public GetByIdDynamicFieldValidator()
    {
        RuleFor(x => x.Id)
            .NotNull().WithMessage("Id is required!");
    }
}

 public class GetByIdDynamicFieldHandler(IDbContext context, ILogger<GetByIdDynamicFieldHandler> logger, IMapper mapper,ISharedLibDynamicFieldService _dynamicField)
        : IQueryHandler<GetByIdDynamicField, DynamicFieldResult>
    {
        public async Task<DynamicFieldResult> Handle(GetByIdDynamicField request, CancellationToken cancellationToken)
        {
            logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetByIdDynamicField), request);
            Ardalis.GuardClauses.Guard.Against.Null(request, nameof(request));
           
            // NotNull on a non-nullable Guid never fails, so Guid.Empty is rejected here instead
            // and surfaces as a ValidationException rather than a 400 from the endpoint.
            if (request.Id == Guid.Empty)
            {
                throw new ValidationException("Id is required !");
            }
            
            // The service result is returned unchanged as the query result.
            return await _dynamicField.GetByIdDynamicField(request.Id);
              
        }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/{__tenant__}/x/GetByIdDynamicField/v1")]
    [ModuleApiController("x")]
    public class GetByIdDynamicFieldEndpoint(ILogger<GetByIdDynamicFieldEndpoint> logger) : ServiceControllerBase(logger)
    {
        [HttpGet]
        public async Task<Microsoft.AspNetCore.Http.IResult> Get(string __tenant__, [FromBody] GetByIdDynamicField request,CancellationToken cancellationToken)
        {
            logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

            // The validator is resolved per request from the request's service provider, and
            // GetRequiredService throws if none is registered.
            var valRes = await HttpContext.RequestServices
                             .GetRequiredService<IValidator<GetByIdDynamicField>>()
                             .ValidateAsync(request, cancellationToken);

            if (!valRes.IsValid)
            {
                logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valRes);
                // The errors are copied into ModelState so the 400 body lists them as
                // ValidationProblemDetails, and the handler is never reached.
                valRes.AddToModelState(ModelState);

                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }

            // Mediator routes the query to GetByIdDynamicFieldHandler, and an exception thrown
            // there is not caught in this action.
            var response = await Mediator.Send(request, cancellationToken);

            return Results.Json(response);
        }

    
}
