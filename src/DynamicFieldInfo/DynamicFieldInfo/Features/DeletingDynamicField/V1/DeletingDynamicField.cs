/*
 * Deletes one dynamic field, chosen by its Guid, through an HTTP DELETE endpoint. The endpoint
 * checks the JSON body with the registered validator and returns 400 on failure; otherwise it
 * sends the command through Mediator to the handler. The handler asks the shared dynamic field
 * service to delete the field, saves the database context and returns an empty DynamicFieldResult.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using FluentValidation;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.DeletingDynamicField.V1;

/// <summary>
/// The command carries only the field's Id, and its result type is DynamicFieldResult.
/// </summary>
public record DeleteDynamicField(Guid Id)
    : ICommand<DynamicFieldResult>;

public record DynamicFieldDeletedDomainEvent
    : DynamicFieldResult, IDomainEvent;

public class DeleteDynamicFieldValidator
    : AbstractValidator<DeleteDynamicField>
{
    public DeleteDynamicFieldValidator()
    {
        // NotEmpty rejects the default Guid value, so a body that leaves out Id fails at the
        // endpoint and never reaches the handler.
        RuleFor(x => x.Id).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}

public class DeleteDynamicFieldHandler
    (IDbContext context
    , ILogger<DeleteDynamicFieldHandler> logger
    , IMapper mapper
    ,ISharedLibDynamicFieldService dynamicField
    )
    : ICommandHandler<DeleteDynamicField, DynamicFieldResult>
{
    private readonly IDbContext _context = context;
    private readonly ILogger<DeleteDynamicFieldHandler> _logger = logger;
    private readonly IMapper _mapper = mapper;
    private readonly ISharedLibDynamicFieldService _dynamicField = dynamicField;

    public async Task<DynamicFieldResult> Handle(DeleteDynamicField request, CancellationToken cancellationToken)
    {

        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(DeleteDynamicField), request);

        // This guard throws ArgumentNullException for a null request; it runs after the log call,
        // so a null request is still logged.
        Guard.Against.Null(request, nameof(request));
        await _dynamicField.DeleteDynamicField(request.Id, cancellationToken);
        // The save runs only after the service call has finished, and an exception from the
        // service skips it.
        await _context.SaveChangesAsync();
        // The result is a new, empty DynamicFieldResult and carries no data about the deleted
        // field.
        return new DynamicFieldResult();
    }
}


/// <summary>
/// The {__tenant__} route segment binds to the __tenant__ parameter of the action.
/// </summary>
[Route("api/{__tenant__}/x/DeleteDynamicField/v1")]
[ModuleApiController("x")]
public class DeleteDynamicFieldEndpoint : ServiceControllerBase
{
    public DeleteDynamicFieldEndpoint(ILogger<DeleteDynamicFieldEndpoint> logger) : base(logger)
    {
    }

    [HttpDelete()]
    public async Task<IResult> Delete(string __tenant__, [FromBody] DeleteDynamicField request, CancellationToken cancellationToken)
    {
        // The validator is taken from the request's service provider on each call instead of being
        // injected into the constructor.
        var validResult = await HttpContext.RequestServices.GetRequiredService<IValidator<DeleteDynamicField>>().ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            // Validation errors are copied into ModelState and returned as a
            // ValidationProblemDetails 400, and Mediator is not called.
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }
        var result = await Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
