/*
 * Fetches one dynamic field category by Guid. The handler rejects a null request or an empty Guid,
 * and otherwise returns whatever the shared category service gives for that id, without mapping
 * it.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Ardalis.GuardClauses;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingByIdDynamicFieldCategory.V1;

public record GetByIdDynamicFieldCategory(Guid Id) : IQuery<DynamicFieldCategoryResult>
{

}
public class GetByIdDynamicFieldCategoryValidator : AbstractValidator<GetByIdDynamicFieldCategory>
{
    public GetByIdDynamicFieldCategoryValidator()
    {
        // Guid is a value type, so NotNull never rejects it; the empty Guid is caught in the
        // handler instead.
        RuleFor(x => x.Id).NotNull().WithMessage("Id is required!"); 
    }
}
public class GetByIdDynamicFieldCategoryHandler : IQueryHandler<GetByIdDynamicFieldCategory, DynamicFieldCategoryResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetByIdDynamicFieldCategoryHandler> _logger;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;

    public GetByIdDynamicFieldCategoryHandler(IDbContext context, ILogger<GetByIdDynamicFieldCategoryHandler> logger, IMapper mapper, ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<DynamicFieldCategoryResult> Handle(GetByIdDynamicFieldCategory request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetByIdDynamicFieldCategory", request);

        Guard.Against.Null(request, nameof(request));

        // Guid.Empty surfaces as a ValidationException before any service call is made.
        if (request.Id == Guid.Empty)
        {
            throw new ValidationException("Id is required !");
        }

        // The service result is returned as is; what happens for an unknown id depends on the
        // service.
        return await _dynamicField.GetByIdDynamicFieldCategory(request.Id);

    }
}
