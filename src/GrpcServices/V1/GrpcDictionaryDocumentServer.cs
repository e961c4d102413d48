/*
 * Serves two gRPC calls that read the module's dictionary documents through the same mediator
 * query and return them in different shapes. GetAll maps each result with Mapster into a full
 * document message, while LookupGetAll reduces each result to an Id/Text pair. Both calls start
 * from a 200 status and fill Data only after the query returns, so a failure leaves Data unset.
 * Any exception is caught, logged with the correlation and tenant headers, and turned into a
 * status code and an error map on the response instead of a gRPC fault.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1;
using CustomSharedLib.LookupConfigs;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using Grpc.Core;
using Mapster;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;


using Common = App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.GrpcServices.V1;

public class GrpcDictionaryDocumentServer
    (ILogger<GrpcDictionaryDocumentServer> logger
    ,IMediator mediator
    ,IHttpContextAccessor httpContextAccessor
    ,MapsterMapper.IMapper mapper
    ,ICustomEntityLookup customEntityLookup)
    : GrpcDictionaryDocument.GrpcDictionaryDocumentBase
{
    private readonly ILogger<GrpcDictionaryDocumentServer> _logger = logger;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IMediator _mediator = mediator;
    private readonly MapsterMapper.IMapper _mapper = mapper;
    private readonly ICustomEntityLookup _customEntityLookup = customEntityLookup;

    public async override Task<DictionaryDocumentListResDtoMessage> GetAll(Common.CommonGetAllReqDto r, ServerCallContext context)
    {
        // The status stays 200 unless the catch block replaces it, so callers must read Status and
        // Errors, because failures are reported inside this message.
        DictionaryDocumentListResDtoMessage res = new DictionaryDocumentListResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            // isNoTracking is true because the results here are only read and mapped, never saved;
            // the whole gRPC request goes along as grpcReq for the handler to use.
            var _qry = new GetAllModuleDictionaryDocuments(isNoTracking: true) { grpcReq = r };
            var _qryRes = await _mediator.Send(_qry);

            res.Data = new DictionaryDocumentListResDto();
            // One response item is added per query result, in the order the handler returned them;
            // an empty result gives an empty Items list with status 200.
            _qryRes.ForEach(x =>
            {
                res.Data.Items.Add(_mapper.Map<DictionaryDocumentResponse>(x));               
            });
        }
        catch (Exception ex)
        {
            var _exceptionDetails = ex.GetExceptionDetails();
            // Metadata.GetValue returns null when the CorrelationId or TenantId header is absent,
            // so the warning is still written with those placeholders null.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(GetAll)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                res.Status = _exceptionDetails.StatusCode;
                if (_exceptionDetails.Errors is not null)
                {
                    // Errors is round-tripped through JSON to reshape it into a string-keyed
                    // dictionary of string arrays, and each key's messages are then joined, so
                    // {"DocCode": ["required", "too long"]} becomes the entry DocCode = "required,
                    // too long".
                    var _errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(_exceptionDetails.Errors));
                    if (_errors != null)
                    {
                        _errors.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                }
                else
                {
                    // Without per-field errors, the exception's title becomes the map key and its
                    // detail the value.
                    res.Errors.Add(_exceptionDetails.Title, _exceptionDetails.Detail);
                }
            }
            else
            {
                // Exceptions with no extracted details give status 500 and the raw message.
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }

    public async override Task<Common.CommonLookupListResDtoMessage> LookupGetAll(Common.CommonGetAllReqDto r, ServerCallContext context)
    {
        Common.CommonLookupListResDtoMessage res = new Common.CommonLookupListResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            // Same query and options as GetAll, so both calls see the same set of documents for a
            // given request.
            var _qry = new GetAllModuleDictionaryDocuments(isNoTracking: true) { grpcReq = r };
            var _qryRes = await _mediator.Send(_qry);

            res.Data = new Common.CommonLookupListResDto();
            _qryRes.ToList().ForEach(item =>
            {
                // Id is the document's Id as a string and Text is its DocCode, giving one lookup
                // entry per query result.
                res.Data.Items.Add(new Common.CommonLookupResDto { Id = item.Id.ToString(), Text = item.DocCode.ToString() ?? "" });
            });
        }
        catch (Exception ex)
        {
            var _exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(LookupGetAll)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                // Error handling matches GetAll; only the Action name in the log differs.
                res.Status = _exceptionDetails.StatusCode;
                if (_exceptionDetails.Errors is not null)
                {
                    var _errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(_exceptionDetails.Errors));
                    if (_errors != null)
                    {
                        _errors.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                }
                else
                {
                    res.Errors.Add(_exceptionDetails.Title, _exceptionDetails.Detail);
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
