/*
 * HTTP POST endpoint for fetching one approval matrix by id under a tenant route segment. Each
 * call logs the path and tenant, resolves the registered validator from the request's service
 * provider, and on failure returns 400 with the validation errors copied into ModelState. A valid
 * request is sent through Mediator to the by-id handler, and its result is written back as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingByIdApprovalMatrix.V1;

[ModuleApiController("x")]
[Route("api/{__tenant__}/x/GetByIdApprovalMatrix/v1")]
public class GetByIdApprovalMatrixEndpoint : ServiceControllerBase
{
    public GetByIdApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] GetByIdApprovalMatrix request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}",
            HttpContext.Request.Path, __tenant__);

        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetByIdApprovalMatrix>>()
            .ValidateAsync(request, cancellationToken);

        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", 
                HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        var response = await Mediator.Send(request, cancellationToken);

        return Results.Json(response );
    }
}
