/*
 * Updates a dynamic field definition over a tenant-scoped POST route and returns the updated
 * field. The endpoint validates the request and returns 400 with problem details on failure;
 * otherwise it sends the command through the mediator. The handler passes the request to the
 * shared service's UpdateDynamicField. It then maps the returned model into a domain event record
 * and attaches that event to the model. Finally it maps the same model to DynamicFieldResult for
 * the response.
 */
using BuildingBlocks.Web;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation.Results;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
#region UpdateRecordFieldValue Request
/// <summary>
/// Adds no members to the shared update shape; it only makes it a mediator command whose reply is a
/// DynamicFieldResult.
/// </summary>
public record UpdateDynamicField() : SharedLibUpdateDynamicField, ICommand<DynamicFieldResult>
{
}
#endregion

#region Response

/// <summary>
/// This event record carries the same members as DynamicFieldResult, so the mapper can fill it from
/// the updated model.
/// </summary>
public record DynamicFieldCreatedDomainEvent : DynamicFieldResult, IDomainEvent
{
}
#endregion

#region Validation
public class UpdateDynamicFieldValidator : AbstractValidator<UpdateDynamicField>
{
    public UpdateDynamicFieldValidator()
    {
    }
}
#endregion

#region Handler
public class UpdateDynamicFieldHandler : ICommandHandler<UpdateDynamicField, DynamicFieldResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<UpdateDynamicFieldHandler> _logger;
    private readonly IMapper _mapper;
    private readonly ISharedLibDynamicFieldService _dynamicField;

    public UpdateDynamicFieldHandler(IDbContext context, ILogger<UpdateDynamicFieldHandler> logger, IMapper mapper,
             ISharedLibDynamicFieldService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<DynamicFieldResult> Handle(UpdateDynamicField request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", "UpdateDynamicField", request);
        Guard.Against.Null(request, nameof(request));
        var model = await _dynamicField.UpdateDynamicField(request, cancellationToken);
        var itemCreated = _mapper.Map<DynamicFieldCreatedDomainEvent>(model);
        // The event is only attached to the model here; nothing in this handler publishes it.
        model.AddDomainEvent(itemCreated);
        // The response is mapped from the model the service returned, not from the request, so it
        // reflects whatever values the service stored.
        return _mapper.Map<DynamicFieldResult>(model);
    }
}
#endregion

#region Endpoint
[ModuleApiController("x")]
[Route("api/{__tenant__}"+"/x/"+"UpdateDynamicField"+"/v1")]
public class UpdateDynamicFieldEndpoint : ServiceControllerBase
{
    public UpdateDynamicFieldEndpoint(ILogger<UpdateDynamicFieldEndpoint> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__,[FromBody] UpdateDynamicField request, CancellationToken cancellationToken)
    {
        ValidationResult valid = await HttpContext.RequestServices.GetRequiredService<IValidator<UpdateDynamicField>>()
            .ValidateAsync(request, cancellationToken);

        if (!valid.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valid);
            ModelState.AddToModelState(valid);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        return Results.Json(await Mediator.Send(request, cancellationToken));
    }
}
#endregion
