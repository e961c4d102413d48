/*
 * Returns, over gRPC, the order-specific field definitions for an order movement type named in the
 * request. The definitions come from OrderSpecificFields.GetFields and each one is mapped into a
 * protobuf response. Failures are caught and reported inside the reply's Status and Errors, not as
 * gRPC errors.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib.OrdersHasApproval.Dtos;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NPOI.Util;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.Enums;
using App.Grpc.Protobuf.CustomSharedLib.v1;

namespace CustomSharedLib.GrpcServices;
public class GrpcCommonOrderServer : CommonSharedOrderGrpc.CommonSharedOrderGrpcBase
{
    private readonly ILogger<GrpcCommonOrderServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;
    public GrpcCommonOrderServer(ILogger<GrpcCommonOrderServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    {
        _logger = logger; _httpContextAccessor = httpContextAccessor;
        _mediator = mediator; _mapper = mapper;
    }

    // GetFields
    public override Task<OrderSpecificFieldListResDtoMessage> GetOrderSpecificFields(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.OrderSpecificFieldRequest r, ServerCallContext context)
    {
        // Status starts at 200, and only the catch block replaces it.
        OrderSpecificFieldListResDtoMessage res = new OrderSpecificFieldListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            // Enum.Parse ignores case, so the request may use any casing of a member name. An
            // empty or unknown name throws and is reported by the catch below. A numeric string
            // parses to that number even when no member has that value.
            List<OrderSpecificFieldDto> resFilds = OrderSpecificFields.GetFields((EnumOrderMovementTypes)Enum.Parse(typeof(EnumOrderMovementTypes), r.OrderType, true));
            res.Data = new OrderSpecificFieldListResDto();
            
            // When GetFields returns null, Data is still set, so the client gets an empty list
            // with Status 200 rather than no data.
            if (resFilds != null)
            {
                resFilds.ForEach(x =>
                {
                    res.Data.Items.Add(_mapper.Map<OrderSpecificFieldResponse>(x));
                });
            }

        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetOrderSpecificFields", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                if (exDetails.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else { res.Errors.Add(exDetails.Title, exDetails.Detail); }
            }
            else { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }
        // No work here is asynchronous, so the already-built reply is wrapped in a completed task.
        // All exceptions are caught above, so the task completes with a reply.
        return Task.FromResult(res);
    }
}
