/*
 * Serves gRPC calls for document print records: Add creates one, GetAll lists them and GetPage
 * pages them. Each call turns the request into a mediator command or query, sends it, and maps the
 * result items to DocumentPrintResponse with the mapper. All three calls handle errors the same
 * way. Exceptions are caught, logged with the correlation and tenant headers, and written into
 * Status, Title and Errors, so the call itself returns normally. Input checks throw
 * ValidationException with 400 before anything is sent to the mediator, so bad input takes that
 * same error path.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;

namespace CustomSharedLib.GrpcServices.V1
{
    public class GrpcDocumentPrintServer : DocumentPrint.DocumentPrintBase
    {
        private readonly ILogger<GrpcDocumentPrintServer> _logger;
        private readonly IHttpContextAccessor? _httpContextAccessor;
        private readonly IMediator _mediator;
        private readonly IMapper _mapper;
        public GrpcDocumentPrintServer(ILogger<GrpcDocumentPrintServer> logger,
                IMediator mediator,
                IHttpContextAccessor? httpContextAccessor,
                IMapper mapper)
        {
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _mediator = mediator;
            _mapper = mapper;
        }
        public override async Task<DocumentPrintResDtoMessage> Add(CreateDocumentPrintRequest r, Grpc.Core.ServerCallContext context)
        {
            // Status stays 200 unless the catch block overwrites it, and callers must check it on
            // the message.
            var res = new DocumentPrintResDtoMessage { Status = StatusCodes.Status200OK };
            try
            {
                // RecordId must parse as a Guid. A value such as "abc" throws here and comes back
                // as 400 without any command being sent.
                if (!Guid.TryParse(r.RecordId, out Guid recordId))
                {
                    throw new ValidationException("RecordId is invalid format ", StatusCodes.Status400BadRequest);
                }
                // An unset PrintsCount defaults to 1, so one print is recorded when the caller
                // gives no count.
                var command = new DocumentPrintInfo.Features.CreatingDocumentPrint.V1.CreateDocumentPrint(r.DocCode, recordId, r.PrintsCount ?? 1, r.Notes);
                var result = await _mediator.Send(command);
                // The mediator result is mapped to the protobuf DocumentPrintResponse. On success,
                // Title and Errors stay empty.
                res.Data = _mapper.Map<DocumentPrintResponse>(result);
            }
            catch (Exception ex)
            {
                // The exception details decide which of the three error shapes below is filled in.
                var exDetail = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"),
                        nameof(GrpcDocumentPrintServer),
                        nameof(Add),
                        context.RequestHeaders.GetValue("TenantId")?.ToString(),
                        exDetail,
                        ex.StackTrace);
                // When GetExceptionDetails yields nothing, only the exception message is returned
                // under the key "ex" and Status is 500.
                if (exDetail is not null)
                {
                    res.Status = exDetail.StatusCode;
                    // The print calls also copy Title from the exception details, so a client can
                    // show a summary next to the per-field errors.
                    res.Title = exDetail.Title;
                    if (exDetail.Errors is not null)
                    {
                        // The JSON round trip turns Errors of any shape into key to string-array
                        // pairs, and each array is joined with ", ". For example, ["x", "y"] under
                        // "RecordId" becomes "x, y".
                        var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetail.Errors));
                        errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                    }
                    else
                        res.Errors.Add(exDetail.Title, exDetail.Detail);
                }
                else
                {
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }
            }
            return res;
        }
        public override async Task<DocumentPrintListResDtoMessage> GetAll(CommonGetAllReqDto r, Grpc.Core.ServerCallContext context)
        {
            var res = new DocumentPrintListResDtoMessage { Status = StatusCodes.Status200OK };
            try
            {
                // docCode is required. A missing "docCode" filter key and an empty Value both
                // leave docCode empty and fail the check below.
                var docCode = string.Empty;
                CommonPropFilterItemDto? docCodeFilter;
                if (r.Filters.TryGetValue("docCode", out docCodeFilter))
                {
                    docCode = docCodeFilter.Value;
                }
                // Both a missing and an empty docCode end here with a 400 ValidationException.
                if (string.IsNullOrEmpty(docCode))
                {
                    throw new ValidationException("docCode must be given in filters!", StatusCodes.Status400BadRequest);
                }
                // recordId is an optional filter and stays null when the "recordId" key is absent.
                Guid? recordId = null;
                CommonPropFilterItemDto? recordIdFilter;
                if (r.Filters.TryGetValue("recordId", out recordIdFilter))
                {
                    // A recordId value that does not parse is ignored rather than rejected, so the
                    // query runs unfiltered by record instead of returning 400.
                    if (Guid.TryParse(recordIdFilter.Value, out Guid recId))
                    {
                        recordId = recId;
                    }
                }
                // The whole request goes along as grpcReq, next to the extracted docCode, recordId
                // and the search text.
                var query = new DocumentPrintInfo.Features.GettingAllDocumentPrints.V1.GetAllDocumentPrints(docCode, recordId, null, r.Search)
                {
                    grpcReq = r
                };
                var result = await _mediator.Send(query);
                // Data is built only after the query succeeds, and each item is mapped separately
                // into the repeated Items field.
                res.Data = new DocumentPrintListResDto();
                result.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DocumentPrintResponse>(item));
                });
            }
            catch (Exception ex)
            {
                var exDetail = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"),
                        nameof(GrpcDocumentPrintServer),
                        nameof(GetAll),
                        context.RequestHeaders.GetValue("TenantId")?.ToString(),
                        exDetail,
                        ex.StackTrace);
                if (exDetail is not null)
                {
                    res.Status = exDetail.StatusCode;
                    res.Title = exDetail.Title;
                    if (exDetail.Errors is not null)
                    {
                        var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetail.Errors));
                        errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                    }
                    else
                        res.Errors.Add(exDetail.Title, exDetail.Detail);
                }
                else
                {
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }
            }
            return res;
        }
        public override async Task<DocumentPrintPageResDtoMessage> GetPage(CommonGetPageReqDto r, Grpc.Core.ServerCallContext context)
        {
            var res = new DocumentPrintPageResDtoMessage { Status = StatusCodes.Status200OK };
            try
            {
                // GetPage checks docCode and recordId the same way GetAll does: docCode is
                // required, and a recordId that does not parse is dropped.
                var docCode = string.Empty;
                CommonPropFilterItemDto? docCodeFilter;
                if (r.Filters.TryGetValue("docCode", out docCodeFilter))
                {
                    docCode = docCodeFilter.Value;
                }
                if (string.IsNullOrEmpty(docCode))
                {
                    throw new ValidationException("docCode must be given in filters!", StatusCodes.Status400BadRequest);
                }
                Guid? recordId = null;
                CommonPropFilterItemDto? recordIdFilter;
                if (r.Filters.TryGetValue("recordId", out recordIdFilter))
                {
                    if (Guid.TryParse(recordIdFilter.Value, out Guid recId))
                    {
                        recordId = recId;
                    }
                }
                // The paged query takes the doc code, optional record id and search text, and the
                // full page request goes along as grpcReq.
                var query = new DocumentPrintInfo.Features.GettingPageDocumentPrints.V1.GetPageDocumentPrints(docCode, recordId, r.Search)
                {
                    grpcReq = r
                };
                var result = await _mediator.Send(query);
                // PageInfo is copied from the query result so the client gets the paging metadata
                // together with the mapped items.
                res.Data = new DocumentPrintPageResDto { PageInfo = result.PageInfo };
                result?.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DocumentPrintResponse>(item));
                });
            }
            catch (Exception ex)
            {
                var exDetail = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"),
                        nameof(GrpcDocumentPrintServer),
                        nameof(GetPage),
                        context.RequestHeaders.GetValue("TenantId")?.ToString(),
                        exDetail,
                        ex.StackTrace);
                // This is the same translation as in Add and GetAll: detailed status, title and
                // errors when details exist, and 500 otherwise.
                if (exDetail is not null)
                {
                    res.Status = exDetail.StatusCode;
                    res.Title = exDetail.Title;
                    if (exDetail.Errors is not null)
                    {
                        var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetail.Errors));
                        errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                    }
                    else
                        res.Errors.Add(exDetail.Title, exDetail.Detail);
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
}
