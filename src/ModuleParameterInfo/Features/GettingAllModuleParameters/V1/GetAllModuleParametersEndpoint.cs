/*
 * Exposes a POST endpoint that returns all module parameters as JSON for the tenant named in the
 * route. The request body is validated first, and only a valid request is sent through the
 * mediator to its query handler.
 */
namespace CustomSharedLib.ModuleParameterInfo.Features.GettingAllModuleParameters.V1;

[Route("api/{__tenant__}/x/GetAllModuleParameters/v1")]
[ModuleApiController("x")]
public class GetAllModuleParametersEndpoint : ServiceControllerBase
{
    public GetAllModuleParametersEndpoint(ILogger<GetAllModuleParametersEndpoint> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllModuleParameters request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllModuleParameters>>().ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            // Copying the errors into ModelState lets ValidationProblemDetails report them per
            // property in the 400 response.
            validResult.AddToModelState(this.ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var result = await this.Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
