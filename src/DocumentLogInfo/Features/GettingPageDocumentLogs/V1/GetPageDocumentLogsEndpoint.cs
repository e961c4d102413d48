/*
 * Exposes the paged document log query over HTTP GET for the tenant in the route, reading the
 * paging filter from the request body. The body is checked by the registered validator, and a
 * failure gives 400 with ValidationProblemDetails built from ModelState. Otherwise the request is
 * sent through Mediator and the page result is returned as JSON.
 */
using BuildingBlocks.Web;
using CustomSharedLib.DocumentLogInfo.Contract;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;

namespace CustomSharedLib.DocumentLogInfo.Features.GettingPageDocumentLogs.V1;

[Route("api/{__tenant__}/x/GetPageDocumentLogs/v1")]
[BuildingBlocks.ServiceContracts.ModuleContract.ModuleApiController("x")]
public class GetPageDocumentLogsEndpoint(ILogger<GetPageDocumentLogsEndpoint> logger) : ServiceControllerBase(logger)
{

    [HttpGet]
    public async Task<IResult> Get(string __tenant__,[FromBody] GetPageDocumentLogs request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        // The validator is resolved per request from HttpContext services rather than injected.
        // GetRequiredService throws here when no validator is registered.
        var ValidResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDocumentLogs>>().ValidateAsync(request, cancellationToken);
        if (!ValidResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);
            ValidResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }

        var query = await Mediator.Send<GetPageDocumentLogsResult>(request, cancellationToken);
           return TypedResults.Json(query);
    }
}
