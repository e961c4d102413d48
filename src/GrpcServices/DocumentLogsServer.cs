using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentLogInfo.Contract;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CustomSharedLib.GrpcServices;
#nullable enable
/// <summary>
/// gRPC service for document change history; only GetRecordLogs does any work, and the other
/// base-schema calls return an empty 200 response.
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
    /// Stub: returns 200 with no data whatever the request is.
    /// </summary>
    public override Task<DocumentRecordLogListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new DocumentRecordLogListResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<DocumentRecordLogResDtoMessage> GetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new DocumentRecordLogResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<DocumentRecordLogPageResDtoMessage> GetPage(CommonGetPageReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new DocumentRecordLogPageResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new CommonLookupPageResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new CommonLookupListResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<DocumentRecordLogListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r,
        ServerCallContext context)
    {
        return Task.FromResult(
            new DocumentRecordLogListResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r,
        ServerCallContext context)
    {
        return Task.FromResult(
            new CommonLookupListResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    public override Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        return Task.FromResult(
            new CommonLookupResDtoMessage { Status = StatusCodes.Status200OK }
        );
    }

    #endregion

    public override async Task<DocumentRecordLogPageResDtoMessage> GetRecordLogs(
        GetDocumentRecordLogRequest request, ServerCallContext context)
    {
        DocumentRecordLogPageResDtoMessage res = new DocumentRecordLogPageResDtoMessage
            { Status = StatusCodes.Status200OK };
        try
        {
            // This runs inside the try, so a missing request comes back as a structured validation
            // error rather than a fault.
            if (request == null)
            {
                throw new ValidationException("request is empty");
            }

            // RecordId must parse as a Guid; otherwise the forced Value throws, and the catch
            // block reports that exception through the usual error path.
            var fdd = await _documentLogQueries.getRecordLogs(
                request.DocCode,
                request.RecordId.ToGuidOrNull()!.Value,
                request.PageReq);
            // Data is created only after the query succeeds, so an error response has no Data and
            // no partial page.
            res.Data = new DocumentRecordLogPageResDto();
            res.Data.Items.Clear();
            // Each log row is mapped on its own through Mapster into the response item type,
            // keeping the order the query returned.
            fdd.Items.ForEach(item =>
            {
                var f = _mapper.Map<DocumentRecordLogResponse>(item);
                res.Data.Items.Add(f);
            });
            // Page info is copied straight from the query result, so totals and paging match the
            // items above.
            res.Data.PageInfo = fdd.PageInfo;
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
                res.Status = exd.StatusCode;
                // Unlike the warning-ignore service, this response also carries Title, so clients
                // get the summary as well as the per-field errors.
                res.Title = exd.Title;
                if (exd.Errors != null)
                {
                    // Same conversion as in Add: messages for one field are joined with ", " into
                    // a single entry.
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
                // the status stays 200.
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }
}
