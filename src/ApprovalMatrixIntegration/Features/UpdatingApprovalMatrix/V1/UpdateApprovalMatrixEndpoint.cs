/*
 * HTTP PUT endpoint for updating an approval matrix under a tenant route, exposed through a method
 * named Post. It validates the body with the resolved validator and returns 400 with the errors in
 * ModelState on failure. Otherwise it sends the command through Mediator and returns the handler's
 * updated result as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1;

[ModuleApiController("x")]
[Route("api/{__tenant__}/x/UpdateApprovalMatrix/v1")]
public class UpdateApprovalMatrixEndpoint : ServiceControllerBase
{
    public UpdateApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger)
    {
    }

    [HttpPut]
    public async Task<IResult> Post(string __tenant__, [FromBody] UpdateApprovalMatrix request,
        CancellationToken cancellationToken)
    {
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<UpdateApprovalMatrix>>()
            .ValidateAsync(request, cancellationToken);
        
        if (!validResult.IsValid )
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", 
                HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        
        var response = await Mediator.Send(request, cancellationToken);

        return Results.Json(response);

    }
}
