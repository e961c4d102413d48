/*
 * Answers a gRPC lookup by document code by sending the doc code and the caller's grpcReq to the
 * mediator as a page-lookup command, then copying the returned items and page info into a response
 * message. Failures are never raised to the gRPC layer: the catch block logs them with the
 * CorrelationId and TenantId request headers and turns them into a Status plus an Errors map on
 * the same message.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.LookupConfigs;

namespace CustomSharedLib.GrpcServices.V1
{
    public class GrpcCustomLookupServer : GrpcCustomLookup.GrpcCustomLookupBase
    {
        private readonly ILogger<GrpcCustomLookupServer> _logger;
        private readonly IHttpContextAccessor? _httpContextAccessor;
        private readonly IMediator _mediator;
        private readonly IMapper _mapper;
        private readonly ICustomEntityLookup _customEntityLookup;
        public GrpcCustomLookupServer(ILogger<GrpcCustomLookupServer> logger,
                IMediator mediator,
                IHttpContextAccessor? httpContextAccessor,
                IMapper mapper,
                ICustomEntityLookup customEntityLookup)
        {
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _mediator = mediator;
            _mapper = mapper;
            _customEntityLookup = customEntityLookup;
        }
        public override async Task<CommonLookupPageResDtoMessage> LookupByDocCode(LookupByDocCodeRequest r, Grpc.Core.ServerCallContext context)
        {
            // Status starts at 200 and changes only in the catch block, so callers must read
            // Status from the message instead of relying on the gRPC call status.
            var res = new CommonLookupPageResDtoMessage { Status = StatusCodes.Status200OK };
            try
            {
                // The caller's grpcReq is passed through unchanged on the command, next to the doc
                // code.
                var command = new LookupConfigs.Features.LookingupByDocCodePage.V1.LookupByDocCodePage(r.DocCode, null)
                {
                    grpcReq = r.GrpcReq
                };
                var result = await _mediator.Send(command);

                // Data is assigned only after Send returns, so a failed lookup leaves Data unset
                // and reports only Status and Errors.
                res.Data = new CommonLookupPageResDto();
                res.Data.Items.AddRange(result.Items);
                res.Data.PageInfo = result.PageInfo;
            }
            catch (Exception ex)
            {
                var exDetail = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"),
                        GetType().Name,
                        nameof(LookupByDocCode),
                        context.RequestHeaders.GetValue("TenantId")?.ToString(),
                        exDetail,
                        ex.StackTrace);
                if (exDetail is not null)
                {
                    // The status comes from the exception details, so a validation failure can
                    // surface as 400 instead of a generic 500.
                    res.Status = exDetail.StatusCode;
                    if (exDetail.Errors is not null)
                    {
                        // The JSON round trip reshapes Errors into a dictionary of string arrays
                        // whatever its declared type, and each array is joined with ", ". For
                        // example, {"DocCode": ["required", "too long"]} becomes the entry
                        // "DocCode" -> "required, too long".
                        var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetail.Errors));
                        errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                    }
                    else
                        res.Errors.Add(exDetail.Title, exDetail.Detail);
                }
                else
                {
                    // Without exception details, Status is 500 and only the raw message is
                    // returned under "ex".
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }

            }
            return res;
        }
    }
}
