/*
 * HTTP POST endpoint, routed per tenant, that validates a CreateDocumentFile command with the
 * IValidator resolved from the request's services. When validation fails it logs a warning and
 * returns 400 with validation problem details. Otherwise it sends the command through Mediator and
 * returns the result as JSON.
 */
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;

namespace CustomSharedLib.DocumentFileInfo.Features.CreatingDocumentFile.V1;

[Route("api/{__tenant__}/x/CreateDocumentFile/v1")]
[ModuleApiController("x")]
public class CreateDocumentFileEndpoint : ServiceControllerBase
{
    public CreateDocumentFileEndpoint(ILogger<CreateDocumentFileEndpoint> logger)
              : base(logger) { }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] CreateDocumentFile request, CancellationToken cancellationToken)
    {
        var ValidResult = await HttpContext.RequestServices.GetRequiredService<IValidator<CreateDocumentFile>>()
                    .ValidateAsync(request, cancellationToken);
        if (!ValidResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, ValidResult);
            // Copying the failures into ModelState lets ValidationProblemDetails report errors per
            // field.
            ValidResult.AddToModelState(this.ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
