/*
 * Defines the paged query for dynamic field categories and its handler. The handler logs the
 * request and passes the gRPC paging request, id list, search text and lookup flag straight to the
 * shared category service, returning its result unchanged. Unlike the get-all query, no mapping or
 * documentId filtering is done here, and the validator defines no rules, so every request is
 * accepted.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingPageDynamicFieldCategories.V1;

public record GetPageDynamicFieldCategories(List<string> Ids, string search = "", bool isLookup = false) : IQuery<GetPageDynamicFieldCategoriesResult>
{
    /// <summary>
    /// grpcReq para identifica e convesão para fluentvalidatio {"filter":{"name":{"type":0,"field":"Name","value":"ai","matchMode":0}},"includeProps":[],"page":null,"pageSize":20}
    /// </summary>
    public CommonGetPageReqDto grpcReq { get; set; }
}
public class GetPageDynamicFieldCategoriesValidator : AbstractValidator<GetPageDynamicFieldCategories>
{
    public GetPageDynamicFieldCategoriesValidator()
    {
    }
}
public class GetPageDynamicFieldCategoriesHandler : IQueryHandler<GetPageDynamicFieldCategories, GetPageDynamicFieldCategoriesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetPageDynamicFieldCategoriesHandler> _logger;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;

    public GetPageDynamicFieldCategoriesHandler(IDbContext context, ILogger<GetPageDynamicFieldCategoriesHandler> logger, IMapper mapper, ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<GetPageDynamicFieldCategoriesResult> Handle(GetPageDynamicFieldCategories request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetPageDynamicFieldCategories", request);

        // Paging, filtering and sorting all come from grpcReq as the service interprets it; a null
        // grpcReq is passed through as is.
        return await _dynamicField.GetPageDynamicFieldCategories(request.grpcReq, request.Ids, request.search, request.isLookup);

    }
}
