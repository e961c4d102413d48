/*
 * Lists dynamic fields from the shared dynamic field service. When the request's grpcReq filters
 * contain a DocCode that matches a document, the list is narrowed to that document. The GET
 * endpoint reads the query from the request body, validates it and sends it through Mediator to
 * the handler. The handler looks up the document, calls the service with grpcReq and Ids, and then
 * filters the returned Items in memory.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingAllDynamicFields.V1;
public class GetAllDynamicFieldsHandler
    (IDbContext context
    , ILogger<GetAllDynamicFieldsHandler> logger
    , IMapper mapper
    , ISharedLibDynamicFieldService dynamicField
    ) : IQueryHandler<GetAllDynamicFields, GetAllDynamicFieldsResult>
{
    private readonly IMapper _mapper = mapper;
    private readonly IDbContext _context = context;
    private readonly ILogger<GetAllDynamicFieldsHandler> _logger = logger;
    private readonly ISharedLibDynamicFieldService _dynamicField = dynamicField;

    public async Task<GetAllDynamicFieldsResult> Handle(GetAllDynamicFields request, CancellationToken cancellationToken)
    {

        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllDynamicFields), request);
        // The value -1 means no document filter. It changes only when a matching document is
        // found.
        int? documentId = -1;
        // The ?. operator makes a null grpcReq skip the lookup, and comparing with true turns the
        // resulting null bool? into false.
        if (request.grpcReq?.Filters.Any() == true)
        {
            if (request.grpcReq.Filters.TryGetValue("DocCode", out var docCode))
            {
                // Both sides are trimmed and lowercased, so " inv01 " matches a stored "INV01".
                // This query runs synchronously and takes the first match.
                var doc = _context.Set<Documents>().Where(f => f.DocCode.Trim().ToLower().Equals(docCode.Value.ToString().Trim().ToLower())).FirstOrDefault();
                // If no document matches, documentId stays -1 and all items are returned, not an
                // empty list.
                if (doc != null)
                {
                    documentId = doc.Id;
                }
            }
        }
        var result = await _dynamicField.GetAllDynamicFields(request.grpcReq, request.Ids);
        // A null result is passed back unchanged. Otherwise Items is replaced with a list holding
        // only entries whose DocumentId equals the found id.
        if (result != null && documentId > 0)
        {
            result.Items = result.Items.Where(f => f.DocumentId == documentId).ToList();
        }
        return result;
    }
}

[Route("api/{__tenant__}/x/GetAllDynamicFields/v1")]
[ModuleApiController("x")]
public class GetAllDynamicFieldsEndpoint : ServiceControllerBase
{
    public GetAllDynamicFieldsEndpoint(ILogger<GetAllDynamicFieldsEndpoint> logger) : base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllDynamicFields request, CancellationToken cancellationToken)
    {

        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // The validator is resolved from the request's services. Invalid input returns a 400
        // ValidationProblemDetails before Mediator is called.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllDynamicFields>>().ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var result = await Mediator.Send(request, cancellationToken);
        // The handler's result, which may be null, is written out as JSON.
        return Results.Json(result);
    }


}
