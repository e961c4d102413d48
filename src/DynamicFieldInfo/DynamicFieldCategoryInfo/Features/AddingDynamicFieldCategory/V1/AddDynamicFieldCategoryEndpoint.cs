/*
 * Exposes the add command as an HTTP POST under a tenant-scoped route. It validates the JSON body
 * with the registered validator and forwards valid requests through the mediator to the handler.
 */
using Microsoft.AspNetCore.Http;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;

[Route("api" + "/{__tenant__}/x" + "/AddDynamicFieldCategory/v1")]
[ModuleApiController("x")]
public class AddDynamicFieldCategoryEndpoint : ServiceControllerBase
{
    public AddDynamicFieldCategoryEndpoint(ILogger<AddDynamicFieldCategoryEndpoint> logger) : base(logger) { }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__,[FromBody] AddDynamicFieldCategory request, CancellationToken cancellationToken)
    {
        // GetRequiredService throws if no validator is registered for the command. A failed result
        // is copied into ModelState and returned as a 400 problem response, so the mediator is
        // never reached.
        var valResult = await HttpContext.RequestServices
            .GetRequiredService<IValidator<AddDynamicFieldCategory>>()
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
