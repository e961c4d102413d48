/*
 * Exposes a tenant-scoped HTTP POST that validates the delete command and sends it through the
 * mediator to the delete handler, returning the removed comment as JSON. A request that fails
 * validation is logged and answered with a 400 ValidationProblemDetails, and never reaches the
 * mediator.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DocumentCommentInfo.Features.DeletingDocumentComment.V1;

[Route("api/{__tenant__}/x/DeleteDocumentComment/v1")
    , ModuleApiController("x")]
public class DeleteDocumentCommentEndpoint : ServiceControllerBase
{
    public DeleteDocumentCommentEndpoint(ILogger<DeleteDocumentCommentEndpoint> logger)
        : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] DeleteDocumentComment request,
        CancellationToken cancellationToken)
    {

        // The validator is resolved from the request's service provider, so it must be registered
        // there or this call throws, even though it has no rules.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<DeleteDocumentComment>>()
          .ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning(message: "ValidResult Faild {Endpoint}, {ValidResult}", args: [HttpContext.Request.Path, validResult]);
            validResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var x = await Mediator.Send(request, cancellationToken);
        return Results.Json(x);
    }
}
