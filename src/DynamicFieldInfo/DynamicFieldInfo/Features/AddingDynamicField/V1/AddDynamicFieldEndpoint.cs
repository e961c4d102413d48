/*
 * Serves a tenant-scoped HTTP POST route that checks an AddDynamicField request and then passes it
 * to the mediator. The validator is resolved for each request from that request's service
 * provider. If validation fails, the errors are logged, copied into ModelState and returned as a
 * 400 validation problem. Otherwise the mediator's response is serialized as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

[ModuleApiController("x")]

[Route("api/{__tenant__}/" + "x" + "/AddDynamicField/v1")]
public class AddDynamicFieldEndpoint: ServiceControllerBase {
    public AddDynamicFieldEndpoint(ILogger<AddDynamicFieldEndpoint> logger): base(logger) { }


    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] global::DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1.AddDynamicField request, CancellationToken cancellationToken) {
        var validator = HttpContext.RequestServices.GetRequiredService<IValidator<global::DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1.AddDynamicField>>();

        var validationResult = await validator.ValidateAsync(request, cancellationToken);
        if (!validationResult.IsValid) {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validationResult);

            // This must run before ValidationProblemDetails is built, because that object reads
            // its errors from ModelState.
            validationResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

       return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
