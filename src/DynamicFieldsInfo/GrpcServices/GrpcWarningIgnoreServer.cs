/*
 * Exposes a gRPC Add call that records a warning ignore by sending an AddWarningIgnore command
 * through MediatR. The reply starts at status 200 and changes only when the command throws. In
 * that case the failure is logged with the CorrelationId and TenantId request headers. The
 * exception's details then become the reply's status and its Errors map.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CustomSharedLib.DynamicFieldsInfo.GrpcServices;

public class GrpcWarningIgnoreServer : GrpcWarningIgnore.GrpcWarningIgnoreBase
{
    private readonly ILogger<GrpcWarningIgnoreServer> _logger;

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;

    public GrpcWarningIgnoreServer(ILogger<GrpcWarningIgnoreServer> logger,
        IMediator mediator,
        IHttpContextAccessor httpContextAccessor,
        IMapper mapper)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _mediator = mediator;
        _mapper = mapper;
    }

    public override async Task<CommondEmptyResDtoMessage> Add(AddWarningIgnoreRequest r, ServerCallContext context)
    {
        // Success carries no data, so a 200 status with an empty Errors map is the whole success
        // reply.
        CommondEmptyResDtoMessage res = new CommondEmptyResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // Request fields are passed by position into the command and its result is discarded.
            // Completing without an exception is what counts as success.
            await _mediator.Send(new AddWarningIgnore(r.TransactionId, r.ModelName, r.TheValue, r.OtherDetails));
        }
        catch (Exception ex)
        {
            // GetExceptionDetails can yield null, and each branch below depends on whether it did.
            var exd = ex.GetExceptionDetails();
            // Metadata.GetValue returns null for a missing header, so an absent CorrelationId or
            // TenantId is logged as empty rather than failing the handler.
            _logger.LogWarning(
                "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"), GetType().Name, nameof(Add),
                context.RequestHeaders.GetValue("TenantId")?.ToString(), exd, ex.StackTrace);
            // With no exception details, the error is reported under the fixed key "ex" carrying
            // the raw message, with status 500.
            if (exd != null)
            {
                res.Status = exd.StatusCode;
                if (exd.Errors != null)
                {
                    // Errors is round-tripped through JSON into a name-to-messages dictionary, and
                    // each entry's messages are joined. For example, {"Name":["required","too
                    // long"]} becomes Errors["Name"] = "required, too long".
                    JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exd.Errors))
                        ?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                {
                    // Title is used as the map key here; the map takes no null, so a missing Title
                    // or Detail falls back to "ex" and the raw message.
                    res.Errors.Add(exd.Title ?? "ex", exd.Detail ?? ex.Message);
                }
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
