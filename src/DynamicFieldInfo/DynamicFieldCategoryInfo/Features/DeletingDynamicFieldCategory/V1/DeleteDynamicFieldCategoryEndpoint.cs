/*
 * Exposes the delete command as an HTTP DELETE. The Id is read from the JSON request body and
 * validated before the command is sent through the mediator.
 */
using Microsoft.AspNetCore.Http;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.DeletingDynamicFieldCategory.V1;

[Route("api" + "/{__tenant__}/x" + "/DeleteDynamicFieldCategory/v1")]
[ModuleApiController("x")]
public class DeleteDynamicFieldCategoryEndpoint : ServiceControllerBase
{
    public DeleteDynamicFieldCategoryEndpoint(ILogger<DeleteDynamicFieldCategoryEndpoint> logger) : base(logger) { }

    [HttpDelete]
    public async Task<IResult> Delete(string __tenant__,[FromBody] DeleteDynamicFieldCategory request,
        CancellationToken cancellationToken)
    {
        // A missing Id in the body fails validation, and the request ends with a 400 that carries
        // the ModelState errors. Only valid requests reach the handler, whose empty result is
        // returned as JSON.
        var valResult = await HttpContext.RequestServices
            .GetRequiredService<IValidator<DeleteDynamicFieldCategory>>()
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
