/*
 * Handles the command that adds a dynamic field category. The record carries the category name,
 * enabled flag, sort number and owning document id. The handler checks that the document exists,
 * passes the request to the category service, and maps what the service returns into a
 * DynamicFieldCategoryResult.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;

public record AddDynamicFieldCategory(string CategoryName,bool IsEnabled, int SortNo,int DocumentId)
    : ICommand<DynamicFieldCategoryResult>
{
    /// <summary>
    /// Assigned a new Guid on each construction; because it has a public setter, a value set after
    /// construction replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
}

public class AddDynamicFieldCategoryValidator : AbstractValidator<AddDynamicFieldCategory>
{
    public AddDynamicFieldCategoryValidator() {
    }
}

public class AddDynamicFieldCategoryHandler : ICommandHandler<AddDynamicFieldCategory, DynamicFieldCategoryResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<AddDynamicFieldCategoryHandler> _logger;
    private readonly IMapper _mapper;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;

    public AddDynamicFieldCategoryHandler(IDbContext context, ILogger<AddDynamicFieldCategoryHandler> logger, IMapper mapper,ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<DynamicFieldCategoryResult> Handle(AddDynamicFieldCategory request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(AddDynamicFieldCategory), request);
        Guard.Against.Null(request, nameof(request));
        // The lookup is synchronous and only tests that the document exists. An unknown DocumentId
        // stops the command with a ValidationException before the service is called.
        var document = _context.Set<CustomSharedLib.DocumentDictionaryInfo.Models.Documents>().Where(f => f.Id == request.DocumentId).FirstOrDefault();
        if (document == null)
        {
            throw new ValidationException("Invalid Document");
        }
        var model = await _dynamicField.AddDynamicFieldCategory(request, cancellationToken);
        return _mapper.Map<DynamicFieldCategoryResult>(model);
    }
}
