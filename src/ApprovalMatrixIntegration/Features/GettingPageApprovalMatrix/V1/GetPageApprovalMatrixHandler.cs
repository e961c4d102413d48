/*
 * Paging handler that filters, orders and slices approval matrix rows, then reports page metadata.
 * Normalized paging values drive Skip/Take on the filtered query, which is counted first so totals
 * cover every matching row.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using Google.Protobuf.Collections;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1;

public partial class GetPageApprovalMatrixHandler(IDbContext context, ILogger<GetPageApprovalMatrixHandler> logger, IMapper mapper)
    : IQueryHandler<GetPageApprovalMatrix, GetPageApprovalMatrixResult>
{
    public async Task<GetPageApprovalMatrixResult> Handle(GetPageApprovalMatrix request, CancellationToken cancellationToken)
    {
        logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetPageApprovalMatrix), request);

        // A missing grpcReq gives page 1 with 10 items per page; non-positive values are reset.
        int pageIndex = request.grpcReq?.PageIndex ?? 1;
        int pageSize = request.grpcReq?.PageSize ?? 10;
        pageSize = pageSize <= 0 ? 10 : pageSize;
        pageIndex = pageIndex > 0 ? pageIndex : 1;

        // Both filter styles and then the orders are applied in sequence; absent maps become empty
        // MapFields so those helpers receive a collection.
        var query = context.Set<ApprovalModels>()
            .ApplyFilters(request.grpcReq?.FiltersV3)
            .ApplyFilters<ApprovalModels, Guid>(request.grpcReq?.Filters ?? new MapField<string, CommonPropFilterItemDto>(), logger)
            .ApplyOrders<ApprovalModels, Guid>(request.grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(), logger);

        var count = await query.CountAsync(cancellationToken);
        // Example: page 3 of size 10 skips 20 rows and takes 10; mapping to results happens in
        // memory after the list loads.
        var items = (await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken))
            .Select(f => mapper.Map<ApprovalMatrixResult>(f)).ToList();

        // The decimal cast keeps the division fractional, so 25 items at size 10 give 3 pages, and
        // zero items give 0.
        var pageInfo = new CommonPageInfoResDto
        {
            PageSize = pageSize,
            PageIndex = pageIndex,
            TotalItems = count,
            TotalPages = (int)Math.Ceiling(count / (decimal)pageSize)
        };

        return new GetPageApprovalMatrixResult(items, pageInfo);
    }
}
