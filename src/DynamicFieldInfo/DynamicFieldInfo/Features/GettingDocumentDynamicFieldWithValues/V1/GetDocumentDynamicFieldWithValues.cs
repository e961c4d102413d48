/*
 * Returns the dynamic fields of a document together with their values for one record. The handler
 * takes a positive DocumentId as is. When DocumentId is zero or negative, it looks the DocCode up
 * in the Documents set and uses that document's id. It then asks the shared dynamic field service
 * for the fields and wraps the list in a result. The endpoint validates the query bound from the
 * request body and forwards it through Mediator.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DocumentDictionaryInfo.Models;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingDocumentDynamicFieldWithValues.V1;

/// <summary>
/// DocCode is consulted only when DocumentId is not positive, and RecordId is passed through to the
/// service unchanged.
/// </summary>
public record GetDocumentDynamicFieldWithValues(int DocumentId ,string DocCode,Guid RecordId) : IQuery<GetAllDynamicFieldWithValuesResult>;
public record GetAllDynamicFieldWithValuesResult
{
    public List<DynamicFieldWithValueResult> Items { get; set; } = new();
    /// <summary>
    /// The constructor assigns the caller's list directly, replacing the empty default list.
    /// </summary>
    public GetAllDynamicFieldWithValuesResult(List<DynamicFieldWithValueResult> items)
    {
        Items = items;
    }
};
public class GetDocumentDynamicFieldWithValuesValidator
    : AbstractValidator<GetDocumentDynamicFieldWithValues>
{
    public GetDocumentDynamicFieldWithValuesValidator()
    {
    }
}

 public class GetDocumentDynamicFieldWithValuesHandler(IDbContext context, ILogger<GetDocumentDynamicFieldWithValuesHandler> logger, IMapper mapper,ISharedLibDynamicFieldService _dynamicField)
        : IQueryHandler<GetDocumentDynamicFieldWithValues, GetAllDynamicFieldWithValuesResult>
    {
        public async Task<GetAllDynamicFieldWithValuesResult> Handle(GetDocumentDynamicFieldWithValues request, CancellationToken cancellationToken)
        {
         

            logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetDocumentDynamicFieldWithValues), request);
            int documentId = request.DocumentId;

            // Example: DocumentId 5 skips the lookup and ignores DocCode, while DocumentId 0 with
            // DocCode set looks the code up instead.
            if (documentId <= 0)
            {
                // try to get it by code
                if (!string.IsNullOrEmpty(request.DocCode))
                {


                    // If several documents share a DocCode, FirstOrDefaultAsync takes whichever
                    // row the query returns first, since no ordering is applied.
                    var doc = await context.Set<Documents>().Where(f => f.DocCode == request.DocCode).FirstOrDefaultAsync();
                    if (doc != null)
                    {
                        documentId = doc.Id;
                    }
                    else
                    {
                        throw new ValidationException("Invalid DocCode");
                    }
                }
                else
                {
                    // A missing DocCode and an unknown DocCode both end in the same
                    // ValidationException message.
                    throw new ValidationException("Invalid DocCode");
                }
            }


            // The first argument is passed as null, and the resolved document id and the request's
            // RecordId select the fields and values.
            var fieldsWithValues = await _dynamicField.GetDocumentDynamicFieldWithValues(null, documentId, request.RecordId);


            return new GetAllDynamicFieldWithValuesResult(fieldsWithValues);
        }
    }
    
    [Microsoft.AspNetCore.Mvc.Route("api/{__tenant__}/x/GetDocumentDynamicFieldWithValues/v1")]
    [ModuleApiController("x")]
    public class GetDocumentDynamicFieldWithValuesEndpoint(ILogger<GetDocumentDynamicFieldWithValuesEndpoint> logger) : ServiceControllerBase(logger)
    {
            [HttpGet]
        public async Task<Microsoft.AspNetCore.Http.IResult> Get(string __tenant__, [FromBody] GetDocumentDynamicFieldWithValues request, CancellationToken cancellationToken)
        {
            logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

            var valRes = await HttpContext.RequestServices
                             .GetRequiredService<IValidator<GetDocumentDynamicFieldWithValues>>()
                             .ValidateAsync(request, cancellationToken);

            if (!valRes.IsValid)
            {
                logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valRes);
                valRes.AddToModelState(ModelState);
              
                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }

            // Mediator routes the query to GetDocumentDynamicFieldWithValuesHandler, and its
            // ValidationException for a bad DocCode is not turned into a 400 by this action.
            var response = await Mediator.Send(request, cancellationToken);

            // The response is written as JSON holding the Items list.
            return Results.Json(response);
        }

    
}
