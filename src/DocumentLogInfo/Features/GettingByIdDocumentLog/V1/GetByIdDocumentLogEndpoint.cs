/*
 * Exposes the by-Id document log lookup over HTTP GET for the tenant in the route. The body is
 * checked with the registered GetByIdDocumentLog validator, and a failure returns 400 with the
 * validation problems. A valid request goes through Mediator, and its DocumentLogResult is written
 * as JSON.
 */
using BuildingBlocks.Web;
using CustomSharedLib.DocumentLogInfo.Contract;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;

namespace CustomSharedLib.DocumentLogInfo.Features.GettingByIdDocumentLog.V1;

[Route("api/{__tenant__}/x/GetByIdDocumentLog/v1")]
[BuildingBlocks.ServiceContracts.ModuleContract.ModuleApiController("x")]
public class GetByIdDocumentLogEndpoint(ILogger<GetByIdDocumentLogEndpoint> logger) : ServiceControllerBase(logger)
{

    [HttpGet]
    public async Task<IResult> Get(string __tenant__,[FromBody] GetByIdDocumentLog request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        var ValidResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetByIdDocumentLog>>().ValidateAsync(request, cancellationToken);
        if (!ValidResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);
            ValidResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // This is reached only after validation passes. An exception thrown by the handler, such
        // as NotFoundException, is not caught here.
        var query = await Mediator.Send<DocumentLogResult>(request, cancellationToken);
        return TypedResults.Json(query);
    }
}
