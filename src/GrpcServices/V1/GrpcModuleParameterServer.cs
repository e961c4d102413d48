/*
 * Serves the module-parameter gRPC contract by turning each request into a MediatR query or
 * command, sending it, and mapping the result into the protobuf response with Mapster. Every RPC
 * has the same shape: a response preset to status 200, a try around the send and mapping, and a
 * catch. The catch logs a warning with the CorrelationId and TenantId request headers, then writes
 * Status, Title and Errors into that same response. Failures therefore come back as a normal reply
 * rather than a gRPC error status, and callers must read Status to tell success from failure.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Exceptions.Exceptions;
using CustomSharedLib.ModuleParameterInfo.Features.GettingAllModuleParameters.V1;
using CustomSharedLib.ModuleParameterInfo.Features.GettingByIdModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Features.SettingValueModuleParameter.V1;
using Grpc.Core;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;


namespace CustomSharedLib.GrpcServices.V1;


public class GrpcModuleParameterServer(ILogger<GrpcModuleParameterServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    : ModuleParametersV1.ModuleParametersV1Base
{
    /// <summary>
    /// The four fields hold the primary-constructor services from dependency injection. They are
    /// the only state the class keeps between calls.
    /// </summary>
    private readonly ILogger<GrpcModuleParameterServer> _logger = logger;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IMediator _mediator = mediator;
    private readonly IMapper _mapper = mapper;


    /// <summary>
    /// Passes WithOptions into the query, then copies each returned item into Data.Items one at a
    /// time, since a protobuf repeated field is read-only and can only be added to. An empty result
    /// gives status 200 with an empty Items list.
    /// </summary>
    public override async Task<ModuleParameterListResDtoMessageV1> GetAllModuleParameters(GetAllModuleParametersRequestV1 r, ServerCallContext context)
    {
        // Status starts at 200 and stays there unless the catch block overwrites it.
        var res = new ModuleParameterListResDtoMessageV1() { Status = StatusCodes.Status200OK };

        try
        {

            var query = new GetAllModuleParameters(WithOptions: r.WithOptions);


            var queryResult = await _mediator.Send(query);


            res.Data = new ModuleParameterListResDtoV1();


            queryResult.Items.ForEach(item =>
            {

                res.Data.Items.Add(_mapper.Map<ModuleParameterResponseV1>(item));

            });

        }
        catch (Exception ex)
        {
            // GetExceptionDetails decides what replaces the preset 200. The exception is not
            // rethrown, so the RPC itself still completes normally.
            var exceptionDetails = ex.GetExceptionDetails();

            // Here the action is logged as the literal "GetAll", while the other RPCs log their
            // method names. A missing header is logged as null.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"),
                GetType().Name,
                "GetAll",
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exceptionDetails,
                ex.StackTrace);

            if (exceptionDetails != null)
            {
                res.Status = exceptionDetails.StatusCode;

                res.Title = exceptionDetails.Title;

                if (exceptionDetails.Errors != null)
                {
                    // Errors is flattened through a JSON round trip, so it must serialize to an
                    // object whose values are string arrays; each array is joined with ", ".
                    // Example: {"Name":["Required","Too long"]} becomes Errors["Name"] =
                    // "Required, Too long".
                    var errorList = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                    errorList?.ToList().ForEach(f =>
                    {
                        res.Errors.Add(f.Key, string.Join(", ", f.Value));
                    });


                }
                else
                {
                    // Without per-field errors, the title becomes the single key and the detail
                    // its value.
                    res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
                }

            }
            else
            {
                // With no details available, the reply reports 500 and puts the raw exception
                // message under key "ex".
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }

        }

        return res;
    }

    /// <summary>
    /// Looks a parameter up by the request's Id string and maps it. CustomFields are then copied
    /// into the response map entry by entry, and skipped when the result has none.
    /// </summary>
    public override async Task<ModuleParameterResDtoMessageV1> GetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new ModuleParameterResDtoMessageV1() { Status = StatusCodes.Status200OK };

        try
        {

            var query = new GetByIdModuleParameter(r.Id);

            var queryResult = await _mediator.Send(query);

            res.Data = _mapper.Map<ModuleParameterResponseV1>(queryResult);
            if (queryResult.CustomFields != null)
                foreach (var customField in queryResult.CustomFields)
                    res.Data.CustomFields.Add(customField.Key, customField.Value);

        }
        catch (Exception ex)
        {
            // Same error translation as GetAllModuleParameters, logged under this method's name.
            var exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"),
                GetType().Name,
                nameof(GetById),
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exceptionDetails,
                ex.StackTrace);

            if (exceptionDetails != null)
            {
                res.Status = exceptionDetails.StatusCode;

                res.Title = exceptionDetails.Title;


                if (exceptionDetails.Errors != null)
                {
                    var errorList = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                    errorList?.ToList().ForEach(f =>
                    {
                        res.Errors.Add(f.Key, string.Join(", ", f.Value));
                    });


                }
                else
                {
                    res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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

    /// <summary>
    /// Same flow as GetById, but keyed by ParamId and passing WithOptions through to the query.
    /// </summary>
    public override async Task<ModuleParameterResDtoMessageV1> GetByParamIdModuleParameter(GetByParamIdModuleParameterRequestV1 r, ServerCallContext context)
    {
        var res = new ModuleParameterResDtoMessageV1() { Status = StatusCodes.Status200OK };

        try
        {

            var query = new GetByIdModuleParameter(r.ParamId, r.WithOptions);

            var queryResult = await _mediator.Send(query);

            res.Data = _mapper.Map<ModuleParameterResponseV1>(queryResult);
            if (queryResult.CustomFields != null)
                foreach (var customField in queryResult.CustomFields)
                    res.Data.CustomFields.Add(customField.Key, customField.Value);

        }
        catch (Exception ex)
        {
            var exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"),
                GetType().Name,
                nameof(GetByParamIdModuleParameter),
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exceptionDetails,
                ex.StackTrace);

            if (exceptionDetails != null)
            {
                res.Status = exceptionDetails.StatusCode;

                res.Title = exceptionDetails.Title;


                if (exceptionDetails.Errors != null)
                {
                    var errorList = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                    errorList?.ToList().ForEach(f =>
                    {
                        res.Errors.Add(f.Key, string.Join(", ", f.Value));
                    });


                }
                else
                {
                    res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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

    /// <summary>
    /// Replies with only Id and ParamText, as strings, forming a lookup pair for the parameter
    /// found by Id.
    /// </summary>
    public override async Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new CommonLookupResDtoMessage() { Status = StatusCodes.Status200OK };

        try
        {

            // The Id must parse as a Guid. The ValidationException thrown here is caught by this
            // method's own catch, so a malformed Id comes back as a reply built from its details
            // rather than as a failed RPC.
            if (!Guid.TryParse(r.Id, out var id))
            {
                throw new ValidationException($"Id is invalid format {r.Id}", StatusCodes.Status400BadRequest);
            }

            var query = new GetByIdModuleParameter(r.Id);

            var queryResult = await _mediator.Send(query);

            res.Data = new CommonLookupResDto() { Id = queryResult.Id.ToString(), Text = queryResult.ParamText.ToString() };


        }
        catch (Exception ex)
        {
            var exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"),
                GetType().Name,
                nameof(LookupGetById),
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exceptionDetails,
                ex.StackTrace);

            if (exceptionDetails != null)
            {
                res.Status = exceptionDetails.StatusCode;

                res.Title = exceptionDetails.Title;


                if (exceptionDetails.Errors != null)
                {
                    var errorList = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                    errorList?.ToList().ForEach(f =>
                    {
                        res.Errors.Add(f.Key, string.Join(", ", f.Value));
                    });


                }
                else
                {
                    res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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

    /// <summary>
    /// Maps the request's Params into a list of SetValueParam and sends them as one
    /// SetValueModuleParameter command. On success the reply carries the mapped result plus its
    /// CustomFields.
    /// </summary>
    public override async Task<ModuleParameterResDtoMessageV1> SetValues(SetValueModuleParameterRequestV1 r, ServerCallContext context)
    {
        var res = new ModuleParameterResDtoMessageV1() { Status = StatusCodes.Status200OK };

        try
        {
            var query = new SetValueModuleParameter(_mapper.Map<List<SetValueParam>>(r.Params));

            var queryResult = await _mediator.Send(query);
            // Data is filled only when the handler result has no Error; otherwise the response
            // carries status 400 with the Error under "ex".
            if (queryResult != null && (queryResult as IBaseMessageResult)?.Error == null)
            {
                // A result that does not implement IBaseMessageResult makes the as-cast null, so
                // its Error reads as null and it is treated as success.
                res.Data = _mapper.Map<ModuleParameterResponseV1>(queryResult);
                if (queryResult.CustomFields != null)
                    foreach (var customField in queryResult.CustomFields)
                        res.Data.CustomFields.Add(customField.Key, customField.Value);
            }
            else if (queryResult != null)
            {
                // Reached only when the result implements IBaseMessageResult with a non-null
                // Error, so the cast below holds. A null result matches neither branch and leaves
                // status 200 with no Data.
                res.Status = StatusCodes.Status400BadRequest;
                res.Errors.Add("ex", ((IBaseMessageResult)queryResult).Error.ToString());
            }



        }
        catch (Exception ex)
        {
            // A thrown exception takes the same path as in the other RPCs, while an Error returned
            // by the handler was already turned into 400 above. The two failure kinds differ only
            // in where their status and error keys come from.
            var exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                context.RequestHeaders.GetValue("CorrelationId"),
                GetType().Name,
                nameof(SetValues),
                context.RequestHeaders.GetValue("TenantId")?.ToString(),
                exceptionDetails,
                ex.StackTrace);

            if (exceptionDetails != null)
            {
                res.Status = exceptionDetails.StatusCode;

                res.Title = exceptionDetails.Title;


                if (exceptionDetails.Errors != null)
                {
                    var errorList = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                    errorList?.ToList().ForEach(f =>
                    {
                        res.Errors.Add(f.Key, string.Join(", ", f.Value));
                    });


                }
                else
                {
                    res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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
