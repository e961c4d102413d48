/*
 * Accepts a POST with an AddWarningIgnore body under a tenant route. It validates the body with
 * the registered validator, sends valid commands through the mediator and returns the handler's
 * result as JSON.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;

[Route("api/{__tenant__}/x/AddWarningIgnore/v1")]
[ModuleApiController("x")]
public class AddWarningIgnoreEndpoint : ServiceControllerBase
{
    public AddWarningIgnoreEndpoint(ILogger<AddWarningIgnoreEndpoint> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] AddWarningIgnore request, CancellationToken cancellationToken)
    {
        var validationResult = await HttpContext.RequestServices.GetRequiredService<IValidator<AddWarningIgnore>>()
            .ValidateAsync(request, cancellationToken);
        // Invalid requests are logged and answered with 400 validation problem details built from
        // ModelState, and the mediator is not called.
        if (!validationResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validationResult);
            validationResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var response = await Mediator.Send(request, cancellationToken);
        return Results.Json(response);
    }
}
