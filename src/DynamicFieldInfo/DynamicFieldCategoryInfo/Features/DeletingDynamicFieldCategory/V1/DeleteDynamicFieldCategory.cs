/*
 * Defines the command that deletes a dynamic field category by Id, its validator, and a handler
 * that passes the Id to the category service. The handler returns an empty
 * DynamicFieldCategoryResult instead of mapping the removed entity.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.DeletingDynamicFieldCategory.V1;

public record DeleteDynamicFieldCategory(Guid Id) : ICommand<DynamicFieldCategoryResult>;
/// <summary>
/// A domain-event record that reuses DynamicFieldCategoryResult's members and is marked with
/// IDomainEvent.
/// </summary>
public record DynamicFieldCategoryDeletedDomainEvent : DynamicFieldCategoryResult, IDomainEvent;

public class DeleteDynamicFieldCategoryValidator : AbstractValidator<DeleteDynamicFieldCategory>
{
    public DeleteDynamicFieldCategoryValidator()
    {
        // NotEmpty on a Guid rejects the default value, so an Id omitted from the body fails here
        // and the endpoint answers 400.
        RuleFor(x => x.Id).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}

public class DeleteDynamicFieldCategoryHandler
    : ICommandHandler<DeleteDynamicFieldCategory, DynamicFieldCategoryResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<DeleteDynamicFieldCategoryHandler> _logger;
    private readonly IMapper _mapper;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;

    public DeleteDynamicFieldCategoryHandler(IDbContext context, ILogger<DeleteDynamicFieldCategoryHandler> logger, IMapper mapper,ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<DynamicFieldCategoryResult> Handle(DeleteDynamicFieldCategory request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(DeleteDynamicFieldCategory), request);
        Guard.Against.Null(request, nameof(request));
        // Exceptions from the service are not caught here, so they propagate out of the mediator
        // call.
        await _dynamicField.DeleteDynamicFieldCategory(request.Id, cancellationToken);
        return new DynamicFieldCategoryResult();
    }
}
