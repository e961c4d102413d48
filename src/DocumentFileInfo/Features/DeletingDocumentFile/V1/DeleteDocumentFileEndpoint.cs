/*
 * Exposes the delete command over HTTP DELETE, reading the command from the request body. It
 * validates the body with the registered IValidator and turns any failure into a 400
 * ValidationProblemDetails. Otherwise it sends the command through Mediator and returns the
 * handler's result as JSON.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using FluentValidation;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;

namespace CustomSharedLib.DocumentFileInfo.Features.DeletingDocumentFile.V1;
[Route("api/{__tenant__}/x/DeleteDocumentFile/v1")]
[ModuleApiController("x")]

public class DeleteDocumentFileEndpoint : ServiceControllerBase
{
    public DeleteDocumentFileEndpoint(ILogger<DeleteDocumentFileEndpoint> logger) : base(logger)
    {
    }

    [HttpDelete]

    public async Task<IResult> Delete(string __tenant__, [FromBody]DeleteDocumentFile request, CancellationToken cancellationToken)
    {
        var ValidResult = await HttpContext.RequestServices.GetRequiredService<IValidator<DeleteDocumentFile>>().ValidateAsync(request,cancellationToken);
        if (!ValidResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);
            // Copies each validation failure into ModelState, so the problem details list the
            // errors by property.
            ValidResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
