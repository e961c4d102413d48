/*
 * Exposes the get-all-document-files query over HTTP GET, reading the query object from the
 * request body. It logs the path and tenant and validates the body with the registered IValidator.
 * On failure it answers 400 with ValidationProblemDetails; otherwise it passes the request to
 * Mediator and returns the result as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentFileInfo.Models;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;

namespace CustomSharedLib.DocumentFileInfo.Features.GettingAllDocumentFiles.V1;

[Route("api/{__tenant__}/x/GetAllDocumentFiles/v1")]
[ModuleApiController("x")]


public class GetAllDocumentFilesEndpoint : ServiceControllerBase
{
    public GetAllDocumentFilesEndpoint(ILogger<GetAllDocumentFilesEndpoint> logger) : base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody]GetAllDocumentFiles request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // The validator is resolved per request from the request's service provider, so a missing
        // registration throws instead of skipping validation.
        var ValidResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllDocumentFiles>>().ValidateAsync(request,cancellationToken);
        if (!ValidResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);
            ValidResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }



        // Reached only after validation passes; whatever the handler returns is serialized as is.
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }


}
