/*
 * Exposes the by-id query over HTTP under a tenant-scoped route. The request is bound from the
 * body of a GET and validated with the registered FluentValidation validator. It is then either
 * rejected with a 400 or passed to the mediator, whose result is returned as JSON.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.Constants;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingByIdDynamicFieldCategory.V1;

[Route("api/{__tenant__}/x/GetByIdDynamicFieldCategory/v1")]
[ModuleApiController("x")]
public class GetByIdDynamicFieldCategoryEndpoint(ILogger<GetByIdDynamicFieldCategoryEndpoint> logger)
    : ServiceControllerBase(logger)
{
    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetByIdDynamicFieldCategory request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        // The validator is resolved per request, and a missing registration throws here.
        var validator = await HttpContext.RequestServices.GetRequiredService<IValidator<GetByIdDynamicFieldCategory>>().ValidateAsync(request, cancellationToken);
        if (validator.IsValid == false)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validator);
            // Copies the validation errors into ModelState so that ValidationProblemDetails lists
            // them per property.
            validator.AddToModelState(this.ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        else
        {
            return Results.Json(await base.Mediator.Send(request, cancellationToken));
        }
    }
}
