/*
 * Serves a filtered and ordered list of approval entries over HTTP POST. It logs the request,
 * validates it, dispatches it through Mediator, and returns the JSON result.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;


[Route("api/{__tenant__}/x/GetAllApprovalMatrix/v1")]
[ModuleApiController("x")]
public class GetAllApprovalMatrixEndpoint : ServiceControllerBase
{
    public GetAllApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger) { }

    
    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] GetAllApprovalMatrix request, CancellationToken cancellationToken)
    {
        // Every call is logged with its path and tenant before validation, so rejected requests
        // appear in the log as well.
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // Resolved per request. With the current validator this never fails.
        var ValidResult = await this.HttpContext.RequestServices.GetRequiredService<IValidator<GetAllApprovalMatrix>>().ValidateAsync(request, cancellationToken);

        if ( !ValidResult.IsValid )
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);

            // Invalid input returns 400 with per-field problem details, and Mediator is not
            // called.
            ValidResult.AddToModelState(this.ModelState);
            return Results.BadRequest(new ValidationProblemDetails(this.ModelState));
        }

        // The response is a GetAllApprovalMatrixResult holding a list of items.
        var Response = await Mediator.Send(request, cancellationToken);

        return Results.Json(Response);
    }

}
