/*
 * Reads the change log of one record and returns it as a single page, ordered by creation time
 * with the oldest entries first. The generic overload loads every log entry for the record and
 * pages the entries in memory. It then turns each entry into a result whose property list depends
 * on the log type. Update entries take their stored property details, narrowed to the
 * change-tracked properties of T when validateType is set. State-change entries yield a single
 * State pair. The non-generic overload skips the narrowing and returns every stored detail.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentLogInfo.Models;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace CustomSharedLib.DocumentLogInfo.Contract;

public record DocumentLogQueries : IDocumentLogQueries
{
    private readonly IDbContext _context;
    private readonly IMapper _mapper;
    private readonly ILogger<DocumentLogQueries> _logger;

    public DocumentLogQueries(IDbContext context, IMapper mapper, ILogger<DocumentLogQueries> logger)
    {
        _context = context;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// A page size below one falls back to 10 and a page index below one falls back to 1, so a null
    /// request gives page 1 with 10 entries.
    /// </summary>
    public async Task<GetPageDocumentLogRecordResult> getRecordLogs<T>(string docCode, Guid recordId,CommonGetPageReqDto grpcReq = null,bool validateType = true) where T : class
    {
        var pageSize = grpcReq?.PageSize ?? 0;
        var pageIndex = grpcReq?.PageIndex ?? 0;
        var search = (grpcReq?.Search ?? "").ToLower();


        int pageSize1 = (pageSize <= 0) ? 10 : pageSize;
        int pageIndex1 = (pageIndex > 0) ? pageIndex : 1;

        var result = new List<DocumentLogRecordResult>();
        
        // An empty or null docCode matches entries of any document code; otherwise codes compare
        // case-insensitively. All matching rows are loaded before counting, so totalItems counts
        // every entry of the record, not just the page.
        var logs = await _context.Set<DocumentLogs>().Where(f => (string.IsNullOrEmpty(docCode) ? true : f.DocCode.ToLower() == docCode.ToLower()) && f.RecordId == recordId).ToListAsync();

        if (logs.Any())
        {
            var totalItems = logs.Count();
    
            // Entries are ordered by CreatedAt before paging. For example, page 3 with size 10
            // skips 20 entries and takes up to 10.
            logs = logs.OrderBy(f => f.CreatedAt).Skip((pageIndex1 - 1) * pageSize1).Take(pageSize1).ToList();
            foreach (var item in logs)
            {
                var res = new DocumentLogRecordResult()
                {
                    UserId = item.CreatedBy,
                    ActionTime = item.CreatedAt,
                    ActionType = item.LogType.ToString(),
                    LogHeader = item.LogDescription,
                    RecordFlag = item.RecordFlag
                };
                // Update details are read only for entries on the current page, with one query per
                // entry.
                if (item.LogType == EnumDocumentLogType.Update)
                {
                    var props = await _context.Set<DocumentLogDetails>().AsNoTracking().Where(f => f.DocumentLogId == item.Id).ToListAsync();
                    if (props.Any())
                    {
                        res.LogProps = new List<LogPropertyResult>();
                        if (validateType)
                        {
                            // Only properties of T that carry CustomModelFieldAttribute with
                            // TrackChanges set are shown, in reflection order. Each is matched to
                            // the first stored detail with the same name, ignoring case. Details
                            // for other names are dropped, and if nothing matches, LogProps stays
                            // an empty list.
                            var allPropInfo = typeof(T).GetDeclaredPropertiesByAttribute<CustomModelFieldAttribute>().Where(f => f.GetCustomAttribute<CustomModelFieldAttribute>().TrackChanges).ToList();
                            if (allPropInfo.Any())
                            {
                                foreach (var prop in allPropInfo)
                                {
                                    var log = props.Where(f => f.PropertyName.Equals(prop.Name, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                    if (log != null)
                                    {
                                        res.LogProps.Add(new LogPropertyResult()
                                        {
                                            PropertyName = log.PropertyName,
                                            OldVal = log.PrevValue,
                                            NewVal = log.NewValue
                                        });
                                    }
                                }
                            }

                        }
                        else
                        {
                            res.LogProps = props.Select(f => new LogPropertyResult()
                            {
                                PropertyName = f.PropertyName,
                                OldVal = f.PrevValue,
                                NewVal = f.NewValue
                            }).ToList();
                        }
                    }
                }
                else if (item.LogType == EnumDocumentLogType.ChangeState)
                {
                    // State changes keep no detail rows, so this pair comes from the entry's own
                    // PrevStatus and NewStatus.
                    res.LogProps = new List<LogPropertyResult>() { new LogPropertyResult()
                    {
                        PropertyName = "State",
                        OldVal=item.PrevStatus,
                        NewVal=item.NewStatus

                    }
                    };
                }
                // An entry without a description uses its action type name as the header before
                // getFieldLable is applied.
                res.LogHeader = (res.LogHeader ?? res.ActionType).getFieldLable(false);
                result.Add(res);
            }
            // Decimal division keeps the fraction, so the ceiling counts a partial last page. For
            // example, 25 items at size 10 give 2.5, which becomes 3 pages.
            var totalPages = (decimal)totalItems / (decimal)pageSize1;

            return new GetPageDocumentLogRecordResult(result, new CommonPageInfoResDto()
            {
                PageIndex = pageIndex1,
                PageSize = pageSize1,
                TotalItems = totalItems,
                TotalPages = (int)Math.Ceiling(totalPages)

            });
        }
        // With no entries, the page info keeps its defaults instead of the requested index and
        // size.
        return new GetPageDocumentLogRecordResult(new List<DocumentLogRecordResult>(), new CommonPageInfoResDto());
    }

    /// <summary>
    /// Passes validateType as false, so T is never inspected and every stored detail of an update
    /// is returned.
    /// </summary>
    public async Task<GetPageDocumentLogRecordResult> getRecordLogs(string docCode, Guid recordId, CommonGetPageReqDto grpcReq = null)
    => await getRecordLogs<string>(docCode, recordId, grpcReq, false);
}
