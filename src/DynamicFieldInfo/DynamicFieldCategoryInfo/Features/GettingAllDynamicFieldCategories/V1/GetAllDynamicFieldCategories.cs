/*
 * Answers a query for all dynamic field categories. The handler asks the shared category service
 * for rows matching the gRPC request, id list, search text and lookup flag, and maps each row to
 * DynamicFieldCategoryResult. It may then narrow the list by a documentId filter taken from the
 * request's filter dictionary. The validator holds no rules, so every request reaches the handler.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.Constants;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingAllDynamicFieldCategories.V1;

public record GetAllDynamicFieldCategories(List<string> Ids, string search = "", bool isLookup = false) : IQuery<GetAllDynamicFieldCategoriesResult>
{
    /// <summary>
    /// grpcReq para identifica e convesão para fluentvalidation {"sortOrders":[{"field":"NomorUrut","order":2}],"filter":{"categoryName":{"type":0,"field":"CategoryName","value":"ai","matchMode":0}},"includeProps":["["AlertTemplate","AlertTemplate.FlowApproval"]"]}
    /// </summary>
    public CommonGetAllReqDto grpcReq { get; set; }
}
public class GetAllDynamicFieldCategoriesValidator : AbstractValidator<GetAllDynamicFieldCategories>
{
    public GetAllDynamicFieldCategoriesValidator()
    {
    }
}
public class GetAllDynamicFieldCategoriesHandler : IQueryHandler<GetAllDynamicFieldCategories, GetAllDynamicFieldCategoriesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDynamicFieldCategoriesHandler> _logger;
    private readonly ISharedLibDynamicFieldCategoryService _dynamicField;

    public GetAllDynamicFieldCategoriesHandler(IDbContext context, ILogger<GetAllDynamicFieldCategoriesHandler> logger, IMapper mapper, ISharedLibDynamicFieldCategoryService dynamicField)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _dynamicField = dynamicField;
    }

    public async Task<GetAllDynamicFieldCategoriesResult> Handle(GetAllDynamicFieldCategories request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetAllDynamicFieldCategories", request);
        var query = await _dynamicField.GetAllDynamicFieldCategories(request.grpcReq,request.Ids,request.search,request.isLookup);
        // This is the default result: every returned row is mapped, and the list is used unchanged
        // when no usable documentId filter is present.
        var dataresult = query.Select(f => _mapper.Map<DynamicFieldCategoryResult>(f)).ToList();
        //DynamicFieldCategory DocumentId == 0 untuk semua document kecuali pada grpcReq.Filters,DocumentId = docId

        if(query.Count>0 && request!=null && request.grpcReq !=null && request.grpcReq.Filters.TryGetValue("documentId",out var docFilter)) 
        {
            // A null filter entry or a null Value gives an empty id, which keeps the unfiltered
            // list.
            var docId = docFilter?.Value ?? "";
            if (!string.IsNullOrEmpty(docId))
            {
                // Filters the service rows again and re-maps them, replacing the earlier list, and
                // compares ids as strings. Example with docId "5" and rows whose DocumentId is 0,
                // 5 and 7: when isLookup is false only 5 is kept, and when isLookup is true 0 and
                // 5 are kept.
                dataresult = query.Where(f => request.isLookup==false ? f.DocumentId.ToString().Equals(docId) : (f.DocumentId==0 || f.DocumentId.ToString().Equals(docId))).Select(f => _mapper.Map<DynamicFieldCategoryResult>(f)).ToList();
            }
        }
        
        return new GetAllDynamicFieldCategoriesResult(dataresult);

    }
}
