/*
 * Exposes a tenant-scoped PUT route for the update command. The request is first checked by the
 * registered validator, and a failure returns a 400 with per-property problem details. A valid
 * request is sent through Mediator and the handler's result is returned as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using FluentValidation;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.ModuleParameterInfo.Features.UpdatingModuleParameter.V1;

[Route("api/{__tenant__}/x/UpdateModuleParameter/v1")]
[ModuleApiController("x")]
public class UpdateModuleParameterEndpoint : ServiceControllerBase
{
    public UpdateModuleParameterEndpoint(ILogger<UpdateModuleParameterEndpoint> logger)
        : base(logger)
    {
    }

    [HttpPut]
    public async Task<IResult> Post(string __tenant__, [FromBody] UpdateModuleParameter request, CancellationToken cancellationToken)
    {
        // Resolved per request, and GetRequiredService throws when no validator is registered.
        var validator = HttpContext.RequestServices.GetRequiredService<IValidator<UpdateModuleParameter>>();
        var validResult = await validator.ValidateAsync(request, cancellationToken);

        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            // Copies each failure into ModelState so ValidationProblemDetails lists errors by
            // property name.
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // Exceptions raised by the handler, such as not-found or locked parameters, are not caught
        // here.
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
