/*
 * Deletes every dynamic field value stored for one record of one document. The endpoint checks
 * that RecordId is not empty and then sends the command through Mediator. The handler works out
 * the document id, either from DocumentId or, when that is not positive, by looking up a Documents
 * row by its DocCode. It then asks the shared dynamic field service to delete the record's values,
 * saves the context and returns true.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.DeletingRecordDynamicFieldValues.V1;
/// <summary>
/// The document can be named by DocumentId or by DocCode. DocCode is read only when DocumentId is
/// zero or negative.
/// </summary>
public record DeleteRecordDynamicFieldValues(int DocumentId, string DocCode, Guid RecordId) : ICommand<bool>;

public class DeleteRecordDynamicFieldValuesValidator : AbstractValidator<DeleteRecordDynamicFieldValues>
{
    public DeleteRecordDynamicFieldValuesValidator()
    {
        // Only RecordId is checked here. A bad DocumentId or DocCode is found later by the
        // handler, which throws ValidationException instead of returning a 400 from this
        // validator.
        RuleFor(x => x.RecordId).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}

public class DeleteRecordDynamicFieldValuesHandler
    (IDbContext context
    , ILogger<DeleteRecordDynamicFieldValuesHandler> logger
    , IMapper mapper
    , ISharedLibDynamicFieldService dynamicField
    ) : ICommandHandler<DeleteRecordDynamicFieldValues, bool>
{
    private readonly IDbContext _context = context;
    private readonly ILogger<DeleteRecordDynamicFieldValuesHandler> _logger = logger;
    private readonly IMapper _mapper = mapper;
    private readonly ISharedLibDynamicFieldService _dynamicField = dynamicField;

    public async Task<bool> Handle(DeleteRecordDynamicFieldValues request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(DeleteRecordDynamicFieldValues), request);
        Guard.Against.Null(request, nameof(request));
        // The -1 start value is always overwritten by request.DocumentId on the next step.
        int docId = -1;
        {
            docId = request.DocumentId;
            // For example, DocumentId 12 is used as it is, while DocumentId 0 or -3 falls through
            // to the DocCode lookup.
            if (docId <= 0)
            {
                // With no positive id and no DocCode there is no way to find the document, so the
                // handler stops here.
                if (string.IsNullOrEmpty(request.DocCode))
                {
                    throw new ValidationException($"Invalid DocCode");
                }
                // DocCode is matched with plain equality, which EF Core turns into a database
                // comparison. If several rows match, the first one is used.
                var doc = await _context.Set<Documents>().Where(f => f.DocCode == request.DocCode).FirstOrDefaultAsync();
                if (doc != null)
                {
                    docId = doc.Id;
                }
                else
                {
                    // An unknown DocCode throws the same message as a missing one, so the caller
                    // cannot tell the two cases apart.
                    throw new ValidationException($"Invalid DocCode");
                }
            }
        }
        // At this point docId is either the caller's positive DocumentId or the Id of the matched
        // document.
        await _dynamicField.DeleteRecordDynamicFieldValues(docId, request.RecordId);
        await _context.SaveChangesAsync();
        // The method returns true whenever no exception was thrown. Failures come out as
        // exceptions, never as false.
        return true;
    }
}
[Route("api/{__tenant__}/x/DeleteRecordDynamicFieldValues/v1")]
[ModuleApiController("x")]
public class DeleteRecordDynamicFieldValuesEndpoint : ServiceControllerBase
{
    public DeleteRecordDynamicFieldValuesEndpoint(ILogger<DeleteRecordDynamicFieldValuesEndpoint> logger) : base(logger)
    {
    }

    [HttpDelete()]
    public async Task<IResult> Delete(string __tenant__, [FromBody] DeleteRecordDynamicFieldValues request, CancellationToken cancellationToken)
    {
        // The validator is resolved per request. If validation fails, a 400
        // ValidationProblemDetails is returned and the handler never runs.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<DeleteRecordDynamicFieldValues>>().ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var result = await Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
