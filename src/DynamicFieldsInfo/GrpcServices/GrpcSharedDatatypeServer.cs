/*
 * Serves datatype lists over gRPC by sending a GetAllDataTypes query through MediatR and reshaping
 * its items, either as mapped DatatypeResponse objects or as Id/Text lookup pairs. GetAll and
 * LookupGetAll attach the incoming gRPC request to the query, and LookupGetAll also passes its
 * Search text; the two ById calls pass only the id list. Every call starts its reply with Status
 * 200 and catches any exception, logging it with the CorrelationId and TenantId headers and
 * turning it into a status code plus an Errors map. Failures therefore reach the client as normal
 * replies, not as gRPC faults.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using DynamicFieldsInfo.DataTypesInfo.Features.GettingAllDataTypes.V1;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CustomSharedLib.DynamicFieldsInfo.GrpcServices;

/// <summary>
/// Holds no per-call state: each method builds its own response, and the fields are only injected
/// services.
/// </summary>
public class GrpcSharedDatatypeServer : App.Grpc.Protobuf.CustomSharedLib.v1.GrpcSharedDatatype.GrpcSharedDatatypeBase
{
    private readonly ILogger<GrpcSharedDatatypeServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;

    public GrpcSharedDatatypeServer(
        ILogger<GrpcSharedDatatypeServer> logger,
        IMediator mediator,
        IHttpContextAccessor httpContextAccessor,
       IMapper mapper
        )
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _mediator = mediator;
        _mapper = mapper;
    }
    public override async Task<DatatypeListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        // Status stays 200 unless the catch block overwrites it, so callers must read Status and
        // Errors rather than rely on the gRPC call status.
        DatatypeListResDtoMessage res = new()
        {
            Status = StatusCodes.Status200OK,
        };
        try
        {
            // Null ids and an empty search mean no id or text filter is given here; the raw
            // request travels in grpcReq instead.
            var result = await _mediator.Send(new GetAllDataTypes(null, "") { grpcReq = r });
            // Data is set only after the query returns, so on failure the reply carries no Data,
            // only Status and Errors.
            res.Data = new DatatypeListResDto();
            result.Items.ForEach(item =>
            {
                // Items are mapped one by one with Mapster, keeping the order of result.Items.
                res.Data.Items.Add(_mapper.Map<DatatypeResponse>(item));
            });
        }
        catch (Exception ex)
        {
            // GetExceptionDetails can give null, which the branch below treats as an unmapped
            // error.
            var err = ex.GetExceptionDetails();
            // Headers are read by name; a missing header logs as null instead of failing.
            _logger.LogWarning(
               "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
               context.RequestHeaders.GetValue("CorrelationId"),
               this.GetType().Name,
               nameof(GetAll),
               context.RequestHeaders.GetValue("TenantId")?.ToString(),
               err,
               ex.StackTrace);
            // A null err means the exception had no mapped details, so the raw message is returned
            // under the key "ex" with status 500.
            if (err is not null)
            {
                res.Status = err.StatusCode;
                if (err.Errors is object)
                {
                    // Round-trips err.Errors through JSON to get a key-to-string-array map
                    // whatever its runtime type; for example {"Name":["required","too long"]} ends
                    // up as Errors["Name"] = "required, too long".
                    var errs = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(err.Errors));
                    // The null check covers JSON that deserializes to null, leaving Errors empty
                    // in that case.
                    errs?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                }
                else
                    res.Errors.Add(err.Title, err.Detail);
            }
            else
                { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }

        return res;
    }

    public override async Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context)
    {
        CommonLookupListResDtoMessage res = new()
        {
            Status = StatusCodes.Status200OK,
        };
        try
        {
            // Unlike GetAll, the request's Search text is forwarded as the query's search
            // argument.
            var result = await _mediator.Send(new GetAllDataTypes(null, r.Search) { grpcReq = r });
            res.Data = new CommonLookupListResDto();
            // ToList copies the items so List.ForEach can be used whatever collection type Items
            // is.
            result.Items.ToList().ForEach(item =>
            {
                // Id and Text are both stringified; the ?? "" fallback keeps Text non-null if
                // ToString returns null.
                res.Data.Items.Add(new CommonLookupResDto
                {
                    Id = item.Id.ToString(),
                    Text = item.Datatype.ToString() ?? "",
                });
            });
        }
        catch (Exception ex)
        {
            var err = ex.GetExceptionDetails();
            _logger.LogWarning(
               "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
               context.RequestHeaders.GetValue("CorrelationId"),
               this.GetType().Name,
               nameof(LookupGetAll),
               context.RequestHeaders.GetValue("TenantId")?.ToString(),
               err,
               ex.StackTrace);
            // Same translation as GetAll: status and field errors from mapped details, otherwise
            // 500 with the message under "ex".
            if (err is not null)
            {
                res.Status = err.StatusCode;
                if (err.Errors is object)
                {
                    var errs = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(err.Errors));
                    errs?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                }
                else
                    res.Errors.Add(err.Title, err.Detail);
            }
            else
                { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }

        return res;
    }

    public override async Task<DatatypeListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
    {
        DatatypeListResDtoMessage res = new()
        {
            Status = StatusCodes.Status200OK,
        };
        try
        {
            // Selection here is by ids alone: the list is copied from the repeated field, the
            // search is empty and grpcReq is explicitly null.
            var result = await _mediator.Send(new GetAllDataTypes(r.Ids.ToList(), "") { grpcReq = null });
            res.Data = new DatatypeListResDto();
            result.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DatatypeResponse>(item));
            });
        }
        catch (Exception ex)
        {
            var err = ex.GetExceptionDetails();
            _logger.LogWarning(
               "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
               context.RequestHeaders.GetValue("CorrelationId"),
               this.GetType().Name,
               nameof(GetAllByIds),
               context.RequestHeaders.GetValue("TenantId")?.ToString(),
               err,
               ex.StackTrace);
            if (err is not null)
            {
                res.Status = err.StatusCode;
                if (err.Errors is object)
                {
                    var errs = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(err.Errors));
                    errs?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                }
                else
                    res.Errors.Add(err.Title, err.Detail);
            }
            else
                { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }

        // Reached on both paths, so the client always gets a reply object.
        return res;
    }

    public override async Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
    {
        CommonLookupListResDtoMessage res = new()
        {
            Status = StatusCodes.Status200OK,
        };
        try
        {
            // Sends the same query as GetAllByIds; only the projection of the results differs.
            var result = await _mediator.Send(new GetAllDataTypes(r.Ids.ToList(), "") { grpcReq = null });
            res.Data = new CommonLookupListResDto();
            result.Items.ForEach(item =>
            {
                // Text here has no "" fallback, unlike LookupGetAll.
                res.Data.Items.Add(new CommonLookupResDto
                {
                    Id = item.Id.ToString(),
                    Text = item.Datatype.ToString(),
                });
            });
        }
        catch (Exception ex)
        {
            var err = ex.GetExceptionDetails();
            _logger.LogWarning(
               "CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
               context.RequestHeaders.GetValue("CorrelationId"),
               this.GetType().Name,
               nameof(LookupGetAllByIds),
               context.RequestHeaders.GetValue("TenantId")?.ToString(),
               err,
               ex.StackTrace);
            // Same error translation as the other methods, so a change to one copy should be made
            // in all four.
            if (err is not null)
            {
                res.Status = err.StatusCode;
                if (err.Errors is object)
                {
                    var errs = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(err.Errors));
                    errs?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                }
                else
                    res.Errors.Add(err.Title, err.Detail);
            }
            else
                { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }

        // Returns the partly filled reply even after an error, with Data unset and Errors filled.
        return res;
    }

}
