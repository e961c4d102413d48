/*
 * Serves a document's change logs over gRPC. The base-schema calls build a page query with
 * PageQuery, or a by-id query with ParseId, and send it through MediatR. Each result is mapped
 * either to DocumentRecordLogResponse with Mapster or to an Id/Text pair with Lookup. Every reply
 * starts at status 200, and a thrown exception is routed to Fail, which logs it, fills Errors and
 * supplies the status and title that replace the defaults. GetRecordLogs instead calls
 * IDocumentLogQueries directly and repeats the same error handling inline.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.DocumentLogInfo.Features;
using CustomSharedLib.DocumentLogInfo.Features.GettingByIdDocumentLog.V1;
using CustomSharedLib.DocumentLogInfo.Features.GettingPageDocumentLogs.V1;
using Google.Protobuf.Collections;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CustomSharedLib.GrpcServices;
#nullable enable
/// <summary>
/// gRPC service for document change history: GetRecordLogs reads through IDocumentLogQueries, and
/// the base-schema calls through the page and by-id log queries.
/// </summary>
public class DocumentLogsServer : DocumentLogs.DocumentLogsBase
{
    private readonly ILogger<DocumentLogsServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;
    private readonly IDocumentLogQueries _documentLogQueries;

    public DocumentLogsServer(ILogger<DocumentLogsServer> logger,
        IMediator mediator,
        IHttpContextAccessor httpContextAccessor,
        IMapper mapper,
        IDocumentLogQueries documentLogQueries)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _mediator = mediator;
        _mapper = mapper;
        _documentLogQueries = documentLogQueries;
    }

    #region base schema

    /// <summary>
    /// Every log of one record: the page query given the all-records request of GetCommonPageReq.
    /// </summary>
    public override async Task<DocumentRecordLogListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        var res = new DocumentRecordLogListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // GetCommonPageReq turns the all-records request into a page request for the shared
            // query. Only the items are copied, and the page info is dropped.
            var result = await _mediator.Send(PageQuery(r.Filters, r.Search, r.GetCommonPageReq()));
            res.Data = new DocumentRecordLogListResDto();
            result.Items.ForEach(item => res.Data.Items.Add(_mapper.Map<DocumentRecordLogResponse>(item)));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(GetAll), res.Errors);
        }
        return res;
    }

    /// <summary>
    /// One log with its changed properties.
    /// </summary>
    public override async Task<DocumentRecordLogResDtoMessage> GetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new DocumentRecordLogResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // ParseId throws a 400 ValidationException before any query is sent when the id is not
            // a Guid. That exception is then reported by Fail like any other failure.
            res.Data = _mapper.Map<DocumentRecordLogResponse>(await _mediator.Send(new GetByIdDocumentLog(ParseId(r.Id))));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(GetById), res.Errors);
        }
        return res;
    }

    public override async Task<DocumentRecordLogPageResDtoMessage> GetPage(CommonGetPageReqDto r, ServerCallContext context)
    {
        var res = new DocumentRecordLogPageResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // The incoming request is passed as grpcReq, so its paging settings travel with the
            // query, and the returned PageInfo is copied into the reply.
            var result = await _mediator.Send(PageQuery(r.Filters, r.Search, r));
            res.Data = new DocumentRecordLogPageResDto { PageInfo = result.PageInfo };
            result.Items.ForEach(item => res.Data.Items.Add(_mapper.Map<DocumentRecordLogResponse>(item)));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(GetPage), res.Errors);
        }
        return res;
    }

    public override async Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto r, ServerCallContext context)
    {
        var res = new CommonLookupPageResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            var result = await _mediator.Send(PageQuery(r.Filters, r.Search, r));
            res.Data = new CommonLookupPageResDto { PageInfo = result.PageInfo };
            // This runs the same query as GetPage, but each log is reduced to the Id/Text pair
            // built by Lookup.
            result.Items.ForEach(item => res.Data.Items.Add(Lookup(item)));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(LookupGetPage), res.Errors);
        }
        return res;
    }

    public override async Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        var res = new CommonLookupListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            var result = await _mediator.Send(PageQuery(r.Filters, r.Search, r.GetCommonPageReq()));
            res.Data = new CommonLookupListResDto();
            result.Items.ForEach(item => res.Data.Items.Add(Lookup(item)));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(LookupGetAll), res.Errors);
        }
        return res;
    }

    /// <summary>
    /// The logs of the given ids, read one by one; an unknown id fails the call.
    /// </summary>
    public override async Task<DocumentRecordLogListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r,
        ServerCallContext context)
    {
        var res = new DocumentRecordLogListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            res.Data = new DocumentRecordLogListResDto();
            // Ids are fetched one after another, and a duplicate id yields a duplicate item. If an
            // id fails partway, the items already added stay in Data next to the error status.
            foreach (var id in r.Ids)
                res.Data.Items.Add(_mapper.Map<DocumentRecordLogResponse>(await _mediator.Send(new GetByIdDocumentLog(ParseId(id)))));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(GetAllByIds), res.Errors);
        }
        return res;
    }

    public override async Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r,
        ServerCallContext context)
    {
        var res = new CommonLookupListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            res.Data = new CommonLookupListResDto();
            foreach (var id in r.Ids)
                res.Data.Items.Add(Lookup(await _mediator.Send(new GetByIdDocumentLog(ParseId(id)))));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(LookupGetAllByIds), res.Errors);
        }
        return res;
    }

    public override async Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new CommonLookupResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            res.Data = Lookup(await _mediator.Send(new GetByIdDocumentLog(ParseId(r.Id))));
        }
        catch (Exception ex)
        {
            (res.Status, res.Title) = Fail(ex, context, nameof(LookupGetById), res.Errors);
        }
        return res;
    }

    /// <summary>
    /// docCode (required) and recordId come from the filter map, as in the file and comment
    /// services; the page query itself refuses a missing recordId.
    /// </summary>
    private static GetPageDocumentLogs PageQuery(MapField<string, CommonPropFilterItemDto> filters, string search, CommonGetPageReqDto grpcReq)
    {
        // TryGetValue leaves docCode null when the key is absent. The null-conditional check
        // therefore refuses both a missing entry and one with an empty Value, for example
        // {"docCode": {Value: ""}}, with a 400.
        filters.TryGetValue("docCode", out var docCode);
        if (string.IsNullOrEmpty(docCode?.Value))
            throw new ValidationException("docCode must be given in filters!", StatusCodes.Status400BadRequest);
        // recordId is optional at this point: an absent entry passes null on to the query.
        filters.TryGetValue("recordId", out var recordId);
        return new GetPageDocumentLogs(docCode.Value, recordId?.Value.ToGuidOrNull(), search) { grpcReq = grpcReq };
    }

    /// <summary>
    /// Any string Guid.TryParse rejects, including an empty one, becomes a 400 whose message ends
    /// with the offending id.
    /// </summary>
    private static Guid ParseId(string id) =>
        Guid.TryParse(id, out var guid) ? guid : throw new ValidationException("Id is invalid format " + id, StatusCodes.Status400BadRequest);

    /// <summary>
    /// Text is the log description, or the log type when there is none.
    /// </summary>
    private static CommonLookupResDto Lookup(DocumentLogResult log) =>
        new() { Id = log.Id.ToString(), Text = log.LogDescription ?? log.LogType.ToString() };

    /// <summary>
    /// Logs the failure and fills Errors as GetRecordLogs does; returns the reply's status and
    /// title, which are 500 and empty when the exception has no details.
    /// </summary>
    private (int, string) Fail(Exception ex, ServerCallContext context, string action, MapField<string, string> errors)
    {
        // A null title is turned into "" on return because protobuf string properties reject null,
        // and the callers assign the title straight into res.Title.
        var exd = ex.GetExceptionDetails();
        _logger.LogWarning(
            "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
            context.RequestHeaders.GetValue("CorrelationId"), GetType().Name, action,
            context.RequestHeaders.GetValue("TenantId")?.ToString(), exd, ex.StackTrace);
        // With no details, the raw message goes under the key "ex" and the status is 500, matching
        // the inline handlers.
        if (exd == null)
        {
            errors.Add("ex", ex.Message);
            return (StatusCodes.Status500InternalServerError, "");
        }
        // This uses the same JSON flattening as GetRecordLogs: each key's messages are joined with
        // ", " into a single Errors entry.
        if (exd.Errors != null)
            JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exd.Errors))
                ?.ToList().ForEach(f => errors.Add(f.Key, string.Join(", ", f.Value)));
        else
            errors.Add(exd.Title, exd.Detail);
        // The caller deconstructs this tuple into Status and Title, overwriting the 200 default.
        return (exd.StatusCode, exd.Title ?? "");
    }

    #endregion

    public override async Task<DocumentRecordLogPageResDtoMessage> GetRecordLogs(
        GetDocumentRecordLogRequest request, ServerCallContext context)
    {
        DocumentRecordLogPageResDtoMessage res = new DocumentRecordLogPageResDtoMessage
            { Status = StatusCodes.Status200OK };
        try
        {
            // A null request is turned into a ValidationException, so it reaches the same
            // catch-and-report path as a query failure.
            if (request == null)
            {
                throw new ValidationException("request is empty");
            }

            // This goes to IDocumentLogQueries without MediatR, with paging taken from PageReq. If
            // ToGuidOrNull yields null, .Value throws InvalidOperationException, which the catch
            // reports as 500 when it has no details.
            var logs = await _documentLogQueries.getRecordLogs(
                request.DocCode,
                request.RecordId.ToGuidOrNull()!.Value,
                request.PageReq);
            res.Data = new DocumentRecordLogPageResDto();
            res.Data.Items.Clear();
            logs.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DocumentRecordLogResponse>(item));
            });
            // PageInfo is set after the items, so the reply carries both the page of logs and its
            // paging data.
            res.Data.PageInfo = logs.PageInfo;
        }
        catch (Exception ex)
        {
            var exd = ex.GetExceptionDetails();
            _logger.LogWarning(
                "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"), GetType().Name, nameof(GetRecordLogs),
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exd, ex.StackTrace);
            if (exd != null)
            {
                // Status and title come straight from the exception details, in the same way Fail
                // supplies them to the base-schema calls.
                res.Status = exd.StatusCode;
                res.Title = exd.Title;
                if (exd.Errors != null)
                {
                    // Errors are flattened in the same way as in Fail: a name-to-messages
                    // dictionary whose messages are joined with ", ".
                    JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exd.Errors))
                        ?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                {
                    res.Errors.Add(exd.Title, exd.Detail);
                }
            }
            else
            {
                // With no exception details, only the message is returned under the key "ex", and
                // the status is 500.
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }
}
