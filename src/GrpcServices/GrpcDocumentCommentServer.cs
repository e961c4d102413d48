/*
 * Exposes creating, listing, paging and deleting document comments over gRPC by turning each
 * request into a MediatR command or query and mapping results back with Mapster. Every method
 * starts its reply with Status 200 and checks identifiers and filters up front by throwing
 * ValidationException. Exceptions thrown inside each method's try block are caught, logged as
 * warnings with the CorrelationId and TenantId request headers, and written into the reply's
 * Status, Title and Errors. A failure therefore comes back as an ordinary reply, not as a gRPC
 * error.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.Customsharedlib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentCommentInfo.Features;
using CustomSharedLib.DocumentCommentInfo.Features.DeletingDocumentComment.V1;
using CustomSharedLib.DocumentCommentInfo.Features.GettingAllDocumentComments.V1;
using CustomSharedLib.DocumentCommentInfo.Features.GettingPageDocumentComments.V1;
using CustomSharedLib.DocumentCommentInfo.Features.CreatingDocumentComment.V1;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Newtonsoft.Json;

namespace CustomSharedLib.GrpcServices;

/// <summary>
/// Each override below handles one RPC of the generated DocumentComment service base and follows
/// the same try/catch shape.
/// </summary>
public class GrpcDocumentCommentServer : App.Grpc.Protobuf.CustomSharedLib.v1.DocumentComment.DocumentCommentBase
{
    private readonly ILogger<GrpcDocumentCommentServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// All business work goes through this mediator. The server keeps no per-call state in its
    /// fields.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;

    public GrpcDocumentCommentServer(ILogger<GrpcDocumentCommentServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _mediator = mediator;
        _mapper = mapper;
    }



    /// <summary>
    /// Sends a CreateDocumentComment built from the request's DocCode, parsed RecordId, Comment and
    /// Notes, then maps the handler's result into Data.
    /// </summary>
    public override async Task<DocumentCommentResDtoMessage> Add(CreateDocumentCommentRequest r, ServerCallContext context)
    {
        // Status is overwritten only in the catch block, so a reply that reaches the return
        // without an exception reports 200.
        var res = new DocumentCommentResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // A RecordId such as "abc" fails to parse and becomes a ValidationException, which the
            // catch block turns into an error reply.
            if (!Guid.TryParse(r.RecordId, out Guid recordId))
            {
                throw new ValidationException("RecordId is invalid format ");
            }
            var feature = new CreateDocumentComment(
                r.DocCode,
                recordId,
                r.Comment,
                r.Notes
                );
            var resp = await _mediator.Send(feature);


            res.Data = _mapper.Map<DocumentCommentResponse>(resp);


        }
        catch (Exception ex)
        {
            // The status, title and errors in the reply come from these details; when none are
            // available, only the raw message goes out, under the key "ex", and Status is 500.
            var exDetails = ex.GetExceptionDetails();
            // Request headers are read by name, so a missing CorrelationId or TenantId header
            // shows up as null in the log rather than raising an error.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), nameof(GrpcDocumentCommentServer), nameof(Add), context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);

            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors is not null)
                {
                    // Errors goes through a JSON round trip, so any object that serializes as a
                    // map of string arrays can be read. For example, {"DocCode":["required","too
                    // long"]} becomes the entry DocCode -> "required, too long".
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                    res.Errors.Add(exDetails.Title, exDetails.Detail);
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }



    /// <summary>
    /// Requires a docCode filter and accepts an optional recordId filter, then returns the
    /// handler's items mapped one by one.
    /// </summary>
    public override async Task<DocumentCommentListResDtoMessage> GetAll(CommonGetAllReqDto r, Grpc.Core.ServerCallContext context)
    {
        var res = new DocumentCommentListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            var docCode = string.Empty;
            // Filters is keyed by name and each entry carries its text in Value. A missing key
            // leaves docCode empty, which the next check rejects.
            if (r.Filters.TryGetValue("docCode", out var docCodeFilter))
            {
                docCode = docCodeFilter.Value;
            }

            if (string.IsNullOrEmpty(docCode))
            {
                throw new ValidationException("docCode must be given in filters!");
            }

            Guid? recordId = null;
            // recordId stays null when the filter is absent or is not a GUID, so a malformed
            // recordId goes to the handler as null instead of being rejected.
            if (r.Filters.TryGetValue("recordId", out var recordIdFilter) && Guid.TryParse(recordIdFilter.Value, out Guid id)!)
            {
                recordId = id;
            }



            // The third argument is passed as null. The whole request also reaches the handler
            // through grpcReq.
            var feature = new GetAllDocumentComments(docCode, recordId, null, r.Search) { grpcReq = r };
            var resp = await _mediator.Send(feature);

            res.Data = new DocumentCommentListResDto();
            // Items are mapped in the handler's order. An empty list still leaves Data set, with
            // no items.
            resp.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DocumentCommentResponse>(item));
            });

        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), nameof(GrpcDocumentCommentServer), nameof(GetAll), context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);

            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors is not null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                    res.Errors.Add(exDetails.Title, exDetails.Detail);
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }

    /// <summary>
    /// Uses the same filter rules as GetAll, but the reply also carries the handler's PageInfo next
    /// to the mapped items.
    /// </summary>
    public override async Task<DocumentCommentPageResDtoMessage> GetPage(CommonGetPageReqDto r, Grpc.Core.ServerCallContext context)
    {
        var res = new DocumentCommentPageResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            var docCode = string.Empty;
            if (r.Filters.TryGetValue("docCode", out var docCodeFilter))
            {
                docCode = docCodeFilter.Value;
            }

            if (string.IsNullOrEmpty(docCode))
            {
                throw new ValidationException("docCode must be given in filters!");
            }

            Guid? recordId = null;
            if (r.Filters.TryGetValue("recordId", out var recordIdFilter) && Guid.TryParse(recordIdFilter.Value, out Guid id)!)
            {
                recordId = id;
            }


            // The request's fields other than docCode, recordId and Search reach the handler
            // through grpcReq.
            var feature = new GetPageDocumentComments(docCode, recordId, r.Search) { grpcReq = r };
            var resp = await _mediator.Send(feature);

            // PageInfo is taken as-is from the handler result before the items are added.
            res.Data = new DocumentCommentPageResDto { PageInfo = resp.PageInfo };
            resp?.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DocumentCommentResponse>(item));
            });


        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), nameof(GrpcDocumentCommentServer), nameof(GetPage), context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);

            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors is not null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                    res.Errors.Add(exDetails.Title, exDetails.Detail);
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }



    /// <summary>
    /// Parses Id as a GUID and sends DeleteDocumentComment. Success is an empty reply with Status
    /// 200.
    /// </summary>
    public override async Task<CommondEmptyResDtoMessage> Delete(CommonActionByIdReqDto r, Grpc.Core.ServerCallContext context)
    {
        var res = new CommondEmptyResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            if (!Guid.TryParse(r.Id, out Guid id))
            {
                // Unlike in Add, the message includes the rejected value, e.g. "Id is invalid
                // format 42".
                throw new ValidationException("Id is invalid format " + r.Id);
            }

            var feature = new DeleteDocumentComment(id);
            // The handler's result is not read. Only an exception changes the reply.
            await _mediator.Send(feature);

        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), nameof(GrpcDocumentCommentServer), nameof(Delete), context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);

            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors is not null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                    res.Errors.Add(exDetails.Title, exDetails.Detail);
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }
}
