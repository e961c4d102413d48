/*
 * Handles a request to change a dynamic field category's name, enabled flag and sort order. The
 * endpoint resolves the validator from the request services and answers 400 with validation
 * problem details when it fails. Otherwise it sends the command through Mediator to the handler.
 * The handler passes the update to the shared category service and maps the returned entity to an
 * updated-domain-event. It attaches that event to the entity, then maps the entity to the result
 * that the endpoint writes as JSON.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using FluentValidation;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.UpdatingDynamicFieldCategory.V1;

/// <summary>
/// IsEnabled and SortNo are nullable so a caller can omit them; the handler passes the request
/// unchanged, leaving how nulls are applied to the category service.
/// </summary>
public record UpdateDynamicFieldCategory(
        Guid Id, 
        string CategoryName, 
        bool? IsEnabled, 
        int? SortNo) 
    : ICommand<DynamicFieldCategoryResult>;

/// <summary>
/// The event inherits every result property, so the mapper can fill it directly from the updated
/// entity by property name.
/// </summary>
public record DynamicFieldCategoryUpdatedDomainEvent : DynamicFieldCategoryResult, IDomainEvent;


public class UpdateDynamicFieldCategoryValidator : AbstractValidator<UpdateDynamicFieldCategory>
{
    public UpdateDynamicFieldCategoryValidator()
    {
    }
}

public class UpdateDynamicFieldCategoryHandler
 : ICommandHandler<UpdateDynamicFieldCategory, DynamicFieldCategoryResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<UpdateDynamicFieldCategoryHandler> _logger;
    private readonly IMapper _mapper;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;
    public UpdateDynamicFieldCategoryHandler(
        IDbContext context,
        ILogger<UpdateDynamicFieldCategoryHandler> logger,
        IMapper mapper,
        ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<DynamicFieldCategoryResult> Handle(UpdateDynamicFieldCategory request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(UpdateDynamicFieldCategory), request);
        
        Guard.Against.Null(request, nameof(request));
        
        // به روز نمودن فیلد
        var dynamicCategory = await _dynamicField.UpdateDynamicFieldCategory(request, cancellationToken);
            
        // raise a domain event
        var createEvents = _mapper.Map<DynamicFieldCategoryUpdatedDomainEvent>(dynamicCategory);
        // The event is only attached to the aggregate here; this method does not dispatch it.
        dynamicCategory.AddDomainEvent(createEvents);
        
        return _mapper.Map<DynamicFieldCategoryResult>(dynamicCategory);
    }
}

/// <summary>
/// Doubled braces keep {__tenant__} as a route token, so tenant t1 gives the path
/// api/t1/x/UpdateDynamicFieldCategory/v1.
/// </summary>
[Route($"api/{{__tenant__}}/x/{nameof(UpdateDynamicFieldCategory)}/v1")]
[ModuleApiController("x")]
public class UpdateDynamicFieldCategoryEndpoint : ServiceControllerBase
{
    public UpdateDynamicFieldCategoryEndpoint(ILogger<UpdateDynamicFieldCategoryEndpoint> logger) : base(logger)
    {
    }

    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] UpdateDynamicFieldCategory request, CancellationToken cancellationToken)
    {
        // Create Validation
        var validationResult = await HttpContext.RequestServices.GetRequiredService<IValidator<UpdateDynamicFieldCategory>>()
            .ValidateAsync(request, cancellationToken);
        if (!validationResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validationResult);
            // Copying the errors into ModelState lets ValidationProblemDetails report them under
            // each property name.
            validationResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // MediatR routes the command to UpdateDynamicFieldCategoryHandler, and its result is
        // returned as JSON with the default 200 status.
        var result = await Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
