/*
 * Answers a paged query for the log entries of one document code and record. The handler reads
 * paging values from the optional grpcReq and rejects a null or empty record id with a 400
 * validation error. It filters the DocumentLogs set by code, record and search text, then applies
 * the request's two filter lists and its orderings. It counts the matches, takes one page, maps
 * each entity to DocumentLogResult, and returns the items with page info.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.DocumentLogInfo.Models;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentLogInfo.Features.GettingPageDocumentLogs.V1;

public record GetPageDocumentLogs(string docCode, Guid? recordId, string search = "")
            : IQuery<GetPageDocumentLogsResult>
{
    public CommonGetPageReqDto grpcReq { get; set; }
}
public record GetPageDocumentLogsResult(List<DocumentLogResult> Items, CommonPageInfoResDto PageInfo);

public class GetPageDocumentLogsValidator : AbstractValidator<GetPageDocumentLogs>
{
    public GetPageDocumentLogsValidator()
    {
    }
}
public class GetPageDocumentLogsHandler
    (IDbContext context, ILogger<GetPageDocumentLogsHandler> logger, IMapper mapper)
    : IQueryHandler<GetPageDocumentLogs, GetPageDocumentLogsResult>
{
    public async Task<GetPageDocumentLogsResult> Handle(GetPageDocumentLogs request, CancellationToken cancellationToken)
    {
        logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetPageDocumentLogs), request);
        // Both values fall back to 0 when grpcReq is absent, so a request with no paging gets page
        // 1 of size 10.
        var pageSize = request.grpcReq?.PageSize ?? 0;
        var pageIndex = request.grpcReq?.PageIndex ?? 0;
        // A page size not sent becomes 10.
        pageSize = pageSize == 0 ? 10 : pageSize;
        // Any index below 1 is read as page 1, and the returned page info reports this corrected
        // index.
        int _pageIndex = pageIndex > 0 ? pageIndex : 1;

        var missingRecordId = request.recordId == null || request.recordId == Guid.Empty;
        if (missingRecordId)
            throw new BuildingBlocks.Exceptions.ValidationException("Invalid Record Id", StatusCodes.Status400BadRequest);

        var dbSet = context.Set<DocumentLogs>();
        var ret = dbSet.Where(x =>
                  x.DocCode == request.docCode &&
                (request.recordId == null || request.recordId == Guid.Empty || x.RecordId == request.recordId) &&
                (string.IsNullOrEmpty(request.search) || x.DocCode
                        .Contains(request.search))
                  )
                  .ApplyFilters(request.grpcReq?.FiltersV3)
                  .ApplyFilters<DocumentLogs, Guid>(request.grpcReq?.Filters ?? [], logger)
                  .ApplyOrders<DocumentLogs, Guid>(request.grpcReq?.Orders ?? [], logger);

        // The count runs on the filtered query before paging, so TotalItems covers every match,
        // not just this page.
        int totalItems = await ret.CountAsync();
        // -1 is the all-records request of GetCommonPageReq: one page holding every entry.
        if (pageSize < 0)
            pageSize = Math.Max(totalItems, 1);

        // Pages are 1-based: page 3 with size 10 skips 20 rows and takes the next 10.
        var items = await ret.Skip((_pageIndex - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

        var ListRet = items.Select(f => mapper.Map<DocumentLogResult>(f)).ToList();
        // Decimal division keeps the remainder, so the ceiling below counts a partial last page:
        // 25 items at size 10 give 2.5, reported as 3.
        decimal TotalPages = (decimal)totalItems / pageSize;

        return new GetPageDocumentLogsResult(ListRet, new CommonPageInfoResDto()
        {
            PageSize = pageSize,
            PageIndex = _pageIndex,
            TotalItems = totalItems,
            TotalPages = (int)Math.Ceiling(TotalPages)
        });
    }
}
