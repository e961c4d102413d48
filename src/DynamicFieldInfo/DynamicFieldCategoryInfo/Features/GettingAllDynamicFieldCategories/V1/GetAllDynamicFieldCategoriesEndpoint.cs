/*
 * Exposes the get-all-categories query as an HTTP GET. It logs the path and tenant, validates the
 * query read from the request body, and returns the mediator's result as JSON.
 */
using Microsoft.AspNetCore.Http;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingAllDynamicFieldCategories.V1;

[Route("api" + "/{__tenant__}/x" + "/GetAllDynamicFieldCategories/v1")]
[ModuleApiController("x")]
public class GetAllDynamicFieldCategoriesEndpoint : ServiceControllerBase
{
    public GetAllDynamicFieldCategoriesEndpoint(ILogger<GetAllDynamicFieldCategoriesEndpoint> logger) : base(logger) { }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__,[FromBody] GetAllDynamicFieldCategories request,CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path,__tenant__);
        // The validator must be registered for the query type, or GetRequiredService throws.
        // Invalid queries return 400 with ValidationProblemDetails built from ModelState and never
        // reach the mediator.
        var valResult = await HttpContext.RequestServices
            .GetRequiredService<IValidator<GetAllDynamicFieldCategories>>()
            .ValidateAsync(request, cancellationToken);
        if (!valResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valResult);
            valResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
