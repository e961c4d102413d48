/*
 * Serves the paged category query at a tenant-scoped GET route that reads its body. The registered
 * validator runs first, and failures are logged and answered with a 400 problem response built
 * from ModelState. Valid requests go through the mediator to the paged handler, and the result is
 * serialized as JSON.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.Constants;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingPageDynamicFieldCategories.V1;

[Route("api/{__tenant__}/x/GetPageDynamicFieldCategories/v1")]
[ModuleApiController("x")]
public class GetPageDynamicFieldCategoriesEndpoint(ILogger<GetPageDynamicFieldCategoriesEndpoint> logger)
    : ServiceControllerBase(logger)
{
    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetPageDynamicFieldCategories request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        var validator = await HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDynamicFieldCategories>>().ValidateAsync(request, cancellationToken);
        if (validator.IsValid == false)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validator);
            validator.AddToModelState(this.ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        else
        {
            // The handler result is awaited before it is wrapped, so handler exceptions propagate
            // out of this action rather than into the JSON.
            return Results.Json(await base.Mediator.Send(request, cancellationToken));
        }
    }
}
