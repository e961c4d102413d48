/*
 * Exposes a tenant-scoped HTTP POST that validates the create command and sends it through the
 * mediator to the create handler, returning the resulting comment as JSON. A request that fails
 * validation is logged and answered with a 400 ValidationProblemDetails, and never reaches the
 * mediator.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DocumentCommentInfo.Features.CreatingDocumentComment.V1;

[Route("api/{__tenant__}/x/CreateDocumentComment/v1")
    , ModuleApiController("x")]
public class CreateDocumentCommentEndpoint : ServiceControllerBase
{
    public CreateDocumentCommentEndpoint(ILogger<CreateDocumentCommentEndpoint> logger)
        : base(logger)
    {
    }


    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] CreateDocumentComment request,
        CancellationToken cancellationToken)
    {

        // The validator is resolved from the request's service provider, so it must be registered
        // there or this call throws.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<CreateDocumentComment>>()
           .ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning(message: "ValidResult Faild {Endpoint}, {ValidResult}", args: [HttpContext.Request.Path, validResult]);
            // Copying the errors into ModelState lets the problem details list them per property.
            validResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var x = await Mediator.Send(request, cancellationToken);
        return Results.Json(x);
    }
}
