/*
 * Exposes the flow-step lookup over HTTP. The request body is checked with the registered
 * FluentValidation validator, and a failure comes back as a 400 problem response. A valid request
 * is sent through MediatR, and the handler's result is returned as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentsFlowStepInfo.Features;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentsFlowStepInfo.GettingDocumentFlowStepsByDocCode.V1;
[ModuleApiController("x")]
[Route("api/{__tenant__}/x/GetDocumentFlowStepsByDocCode/v1")]
public class GetDocumentFlowStepsByDocCodeEndpoint(ILogger<GetDocumentFlowStepsByDocCodeEndpoint> logger)
    : ServiceControllerBase(logger)
{
    #region methods

    [HttpGet]
    public async Task<IResult> Get(
        string __tenant__, [FromBody] GetDocumentFlowStepsByDocCode request, CancellationToken cancellationToken
    )
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // GetRequiredService throws if no validator is registered for this request type, so that
        // registration must exist.
        var validResult = await HttpContext.RequestServices.GetRequiredService<
            IValidator<GetDocumentFlowStepsByDocCode>
        >().ValidateAsync(request, cancellationToken);

        if (!validResult.IsValid)
        {
            _logger.LogWarning(
                "ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult
            );

            // Copies each validation error into ModelState so that ValidationProblemDetails lists
            // the errors per property.
            validResult.AddToModelState(ModelState);

            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // Reached only after validation passes; MediatR routes the query to its IQueryHandler.
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }

    #endregion
}
