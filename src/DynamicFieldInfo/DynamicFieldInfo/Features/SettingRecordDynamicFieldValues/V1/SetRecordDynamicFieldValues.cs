/*
 * Writes the dynamic field values of one record in one document and returns that document's fields
 * with their values for the record. The POST endpoint validates the request and returns 400 with
 * problem details on failure; otherwise it sends the request through the mediator. The handler
 * finds the document by Id and throws a ValidationException when none matches. It then has the
 * shared service apply the edited values and commits them with SaveChangesAsync. The commit must
 * come before the final read so that the read sees the new values.
 */
using System.ComponentModel.DataAnnotations;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation.Results;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.SettingRecordDynamicFieldValues.V1;

public record SetRecordDynamicFieldValues(int DocumentId, Guid RecordId, List<EditFieldValue> Fields) : IQuery<GetAllDynamicFieldWithValuesResult>
{
}
public record GetAllDynamicFieldWithValuesResult
{
    /// <summary>
    /// Items starts as an empty list, but the constructor always replaces it with the passed list,
    /// so passing null leaves Items null rather than empty.
    /// </summary>
    private List<DynamicFieldWithValueResult> _items = new();
    public List<DynamicFieldWithValueResult> Items { get => _items; set => _items = value; }

    public GetAllDynamicFieldWithValuesResult(List<DynamicFieldWithValueResult> items)
    {
        Items = items;
    }
}
public class SetRecordDynamicFieldValuesValidator : AbstractValidator<SetRecordDynamicFieldValues>
{
    public SetRecordDynamicFieldValuesValidator()
    {
    }
}
public class SetRecordDynamicFieldValuesHandler : IQueryHandler<SetRecordDynamicFieldValues, GetAllDynamicFieldWithValuesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<SetRecordDynamicFieldValuesHandler> _logger;
    private readonly ISharedLibDynamicFieldService _dynamicField;

    public SetRecordDynamicFieldValuesHandler(IDbContext context, ILogger<SetRecordDynamicFieldValuesHandler> logger, IMapper mapper,
             ISharedLibDynamicFieldService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<GetAllDynamicFieldWithValuesResult> Handle(SetRecordDynamicFieldValues request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "SetRecordDynamicFieldValues", request);

        // Starts at -1 and is overwritten by the found document's Id before any use.
        int documentId = -1;

        // This lookup runs synchronously; FirstOrDefault yields null when no document has the
        // requested Id, and the next check turns that into a ValidationException.
        Documents document = _context.Set<Documents>().Where(f => f.Id == request.DocumentId).FirstOrDefault();

        if (document == null)
        {
            throw new BuildingBlocks.Exceptions.ValidationException("Invalid Document");
        }

        documentId = document.Id;
        // Rejects a found document whose Id is zero or negative, for example a request with
        // DocumentId 0 that matched a row stored with Id 0.
        if (documentId <= 0)
        {
            throw new BuildingBlocks.Exceptions.ValidationException("Invalid DocCode");
        }

        // The list returned here is discarded and replaced by the read below, once the values are
        // saved.
        var items = await _dynamicField.SetRecordDynamicFieldValues(documentId,request.RecordId,request.Fields);
        // Commits the changes the service made on the shared context in one SaveChangesAsync call;
        // if it throws, the read below never runs and nothing is returned.
        await _context.SaveChangesAsync(default(CancellationToken));
        // The service only stages the values, so the saved values are read back with their fields.
        items = await _dynamicField.GetDocumentDynamicFieldWithValues(null, documentId, request.RecordId, null);
        return new GetAllDynamicFieldWithValuesResult(items);
    }
}

#region Endpoint
[ModuleApiController("x")]
[Route("api/" + "{__tenant__}" + "/x/" + "SetRecordDynamicFieldValues" + "/v1")]
public class SetRecordDynamicFieldValuesEndpoint : ServiceControllerBase
{
    public SetRecordDynamicFieldValuesEndpoint(ILogger<SetRecordDynamicFieldValuesEndpoint> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Get(string? __tenant__,[FromBody] SetRecordDynamicFieldValues request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path,__tenant__);
        ValidationResult valid = await HttpContext.RequestServices.GetRequiredService<IValidator<SetRecordDynamicFieldValues>>()
            .ValidateAsync(request, cancellationToken);

        if (!valid.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valid);
            ModelState.AddToModelState(valid);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        // The response body is the re-read result wrapper, so the client sees the values as stored
        // rather than as sent.
        return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
#endregion
