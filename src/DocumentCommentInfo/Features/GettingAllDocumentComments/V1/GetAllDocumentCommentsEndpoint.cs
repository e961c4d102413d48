/*
 * Exposes a tenant-scoped HTTP GET that logs each call with its path and tenant, validates the
 * query, and returns the handler's list of comments as JSON. A query that fails validation is
 * logged and answered with a 400 ValidationProblemDetails.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DocumentCommentInfo.Features.GettingAllDocumentComments.V1;

[Route("api/{__tenant__}/x/GetAllDocumentComments/v1")
    , ModuleApiController("x")]
public class GetAllDocumentCommentsEndpoint : ServiceControllerBase
{
    public GetAllDocumentCommentsEndpoint(ILogger<GetAllDocumentCommentsEndpoint> logger)
        : base(logger)
    {
    }

    /// <summary>
    /// The query is bound from the JSON body even though the verb is GET, so callers must send a
    /// body with the request.
    /// </summary>
    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllDocumentComments request,
       CancellationToken cancellationToken)
    {
        _logger.LogInformation(message: "API REQ {Endpoint}, {tenant}", args: [HttpContext.Request.Path, __tenant__]);

        // The validator is resolved from the request's service provider and must be registered
        // there, or this call throws.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllDocumentComments>>()
           .ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning(message: "ValidResult Faild {Endpoint}, {ValidResult}", args: [HttpContext.Request.Path, validResult]);
            validResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }
         
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
