/*
 * HTTP POST endpoint for paged approval matrix queries under a tenant route. It logs the path and
 * tenant, validates the body with the validator resolved from request services, and answers 400
 * with ValidationProblemDetails when validation fails. Otherwise Mediator dispatches the request
 * to the paging handler, and the returned items and page info are serialized as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1;

[ModuleApiController("x")]
[Route("api/{__tenant__}/x/GetPageApprovalMatrix/v1")]
public class GetPageApprovalMatrixEndpoint : ServiceControllerBase
{
    public GetPageApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] GetPageApprovalMatrix request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}",
            HttpContext.Request.Path, __tenant__);

        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetPageApprovalMatrix>>()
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
