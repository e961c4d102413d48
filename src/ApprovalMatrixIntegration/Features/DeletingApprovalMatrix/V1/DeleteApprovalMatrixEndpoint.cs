/*
 * Exposes deletion over an HTTP POST for a tenant: the endpoint validates the request, sends it
 * through Mediator to the handler, and returns the result as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.DeletingApprovalMatrix.V1;


[Route("api/{__tenant__}/x/DeleteApprovalMatrix/v1")]
[ModuleApiController("x")]
public class DeleteApprovalMatrixEndpoint : ServiceControllerBase
{
    public DeleteApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger) { }

    
    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] DeleteApprovalMatrix request, CancellationToken cancellationToken)
    {
        // The validator is resolved per request from the request's service provider, so a missing
        // IValidator registration throws here.
        var ValidResult = await this.HttpContext.RequestServices.GetRequiredService<IValidator<DeleteApprovalMatrix>>().ValidateAsync(request, cancellationToken);

        if ( !ValidResult.IsValid )
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);

            // Copying the failures into ModelState lets ValidationProblemDetails report them per
            // field, and the handler is never reached.
            ValidResult.AddToModelState(this.ModelState);
            return Results.BadRequest(new ValidationProblemDetails(this.ModelState));
        }

        // Reached only with a valid request.
        var Response = await Mediator.Send(request, cancellationToken);

        return Results.Json(Response);
    }

}
