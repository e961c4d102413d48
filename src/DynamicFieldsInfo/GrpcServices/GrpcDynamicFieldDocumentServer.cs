/*
 * Serves document queries over gRPC by turning each call into a GetAllDocuments request sent
 * through MediatR and reshaping the returned items into protobuf responses. All four handlers
 * follow the same steps: preset status 200, send the query, build a fresh Data list from the
 * result's items, then either map each item with Mapster to a full document message or reduce it
 * to an Id and DocCode lookup pair. Exceptions are caught, logged as warnings with the
 * CorrelationId and TenantId request headers, and written as a status code and Errors map onto the
 * same response object. Callers therefore read success or failure from the message's Status field,
 * not from the gRPC call status. The handlers share no state between calls beyond the injected
 * services.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using Grpc.Core;
using MediatR;
using Microsoft.Extensions.Logging;
using MapsterMapper;

using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace CustomSharedLib.DynamicFieldsInfo.GrpcServices
{
    /// <summary>
    /// Generated gRPC base class supplies the service binding, and each override below replaces one
    /// of its RPC methods.
    /// </summary>
    public class GrpcDynamicFieldDocumentServer : GrpcDynamicFieldDocument.GrpcDynamicFieldDocumentBase
    {
        private readonly IMapper _mapper;
        private readonly ILogger<GrpcDynamicFieldDocumentServer> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IMediator _mediator;
        public GrpcDynamicFieldDocumentServer(
            ILogger<GrpcDynamicFieldDocumentServer> logger,
            IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
        {
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _mediator = mediator;
            _mapper = mapper;
        }

        /// <summary>
        /// Returns full document messages selected by the caller's paging and search request,
        /// forwarded unchanged as grpcReq.
        /// </summary>
        public override async Task<DynamicFieldDocumentListResDtoMessage> GetAll(
           App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r,
           ServerCallContext context
       )
        {
            // Status starts at 200 so the success path never has to set it, and the catch block
            // overwrites it on failure.
            var res = new DynamicFieldDocumentListResDtoMessage
            {
                Status = StatusCodes.Status200OK
            };
            try
            {
                // The parameterless constructor is used here, so the query's filtering comes only
                // from the grpcReq property set in the initializer.
                var result = await _mediator.Send(new GetAllDocuments()
                {
                    grpcReq = r
                });
                // Data is created only after Send returns, so on an exception the response carries
                // Status and Errors with Data left unset.
                res.Data = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldDocumentListResDto();
                // Items are appended in the order the query returned them, one Mapster-mapped
                // DynamicFieldDocumentResponse per item.
                result.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DynamicFieldDocumentResponse>(item));
                });
            }
            catch (System.Exception ex)
            {
                // When GetExceptionDetails yields details, its status code and messages replace
                // the 200. When it yields null, Status is 500 and Errors holds the exception
                // message under the key "ex".
                var exceptionDetails = ex.GetExceptionDetails();
                // A missing header makes GetValue yield null, so the log still writes and simply
                // shows an empty value for that field.
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                    context.RequestHeaders.GetValue("CorrelationId"),
                    this.GetType().Name,
                    nameof(GetAll),
                    context.RequestHeaders.GetValue("TenantId")?.ToString(),
                    exceptionDetails,
                    ex.StackTrace);

                if (exceptionDetails != null)
                {
                    res.Status = exceptionDetails.StatusCode;
                    if (exceptionDetails.Errors is not null)
                    {
                        // Serializing Errors to JSON and reading it back turns whatever object it
                        // holds into a key-to-string-array dictionary that the protobuf map can
                        // take. For example, {"Name":["required","too long"]} becomes the entry
                        // Name -> "required, too long".
                        var errorsDict = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                        errorsDict?.ToList().ForEach(f =>
                        {
                            // Keys come from a dictionary and are therefore distinct, so each Add
                            // puts a new entry into the protobuf map.
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                        res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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
        /// Returns Id and text pairs for pick lists, using the same query as GetAll but with
        /// r.Search also passed to the constructor and no id list.
        /// </summary>
        public override async Task<CommonLookupListResDtoMessage> LookupGetAll(
            App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r,
            ServerCallContext context)
        {
            var res = new CommonLookupListResDtoMessage
            {
                Status = StatusCodes.Status200OK
            };
            try
            {
                // The first constructor argument is null and the full request is still attached,
                // so paging comes from grpcReq while the search text is given separately.
                var result = await _mediator.Send(new GetAllDocuments(null, r.Search)
                {
                    grpcReq = r
                });
                res.Data = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDto();
                // Each item yields Id and DocCode as strings; the ?? "" fallback is there so Text
                // is never given a null value.
                result.Items.ToList().ForEach(item =>
                    {
                        res.Data.Items.Add(new CommonLookupResDto
                        {
                            Id = item.Id.ToString(),
                            Text = item.DocCode.ToString() ?? ""
                        });
                    }
                );
            }
            catch (System.Exception ex)
            {
                // Error handling matches GetAll; only the Action name written to the log differs.
                var exceptionDetails = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                    context.RequestHeaders.GetValue("CorrelationId"),
                    this.GetType().Name,
                    nameof(LookupGetAll),
                    context.RequestHeaders.GetValue("TenantId")?.ToString(),
                    exceptionDetails,
                    ex.StackTrace);

                if (exceptionDetails != null)
                {
                    res.Status = exceptionDetails.StatusCode;
                    if (exceptionDetails.Errors is not null)
                    {
                        var errorsDict = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                        errorsDict?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                        res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
                }
                else
                {
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }
            }
            // The RPC completes normally even after an exception, and the outcome is carried in
            // Status and Errors.
            return res;
        }

        /// <summary>
        /// Returns full document messages for an explicit set of ids and does not use paging or
        /// search input.
        /// </summary>
        public override async Task<DynamicFieldDocumentListResDtoMessage> GetAllByIds(
            App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdsReqDto r,
            ServerCallContext context)
        {
            var res = new DynamicFieldDocumentListResDtoMessage
            {
                Status = StatusCodes.Status200OK
            };
            try
            {
                // The ids are copied into a list for the constructor, and grpcReq is set to null,
                // so the query is driven only by the ids. An empty Ids field is passed on as an
                // empty list.
                var result = await _mediator.Send(new GetAllDocuments(r.Ids.ToList())
                {
                    grpcReq = null
                });
                res.Data = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldDocumentListResDto();
                // Mapping matches GetAll, so both methods return DynamicFieldDocumentResponse
                // items of the same shape.
                result.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DynamicFieldDocumentResponse>(item));
                });

            }
            catch (System.Exception ex)
            {
                // Exception details are computed once and used both for the log entry and for the
                // response status and errors.
                var exceptionDetails = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                    context.RequestHeaders.GetValue("CorrelationId"),
                    this.GetType().Name,
                    nameof(GetAllByIds),
                    context.RequestHeaders.GetValue("TenantId")?.ToString(),
                    exceptionDetails,
                    ex.StackTrace);

                if (exceptionDetails != null)
                {
                    res.Status = exceptionDetails.StatusCode;
                    if (exceptionDetails.Errors is not null)
                    {
                        var errorsDict = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                        errorsDict?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                        res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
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
        /// Lookup form of GetAllByIds: the same id-only query, with each document reduced to an Id
        /// and DocCode pair.
        /// </summary>
        public override async Task<CommonLookupListResDtoMessage> LookupGetAllByIds(
            App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdsReqDto r,
            ServerCallContext context)
        {
            var res = new CommonLookupListResDtoMessage
            {
                Status = StatusCodes.Status200OK
            };
            try
            {
                // As in GetAllByIds, grpcReq is null, so the request's ids are the only input to
                // the query.
                var result = await _mediator.Send(new GetAllDocuments(r.Ids.ToList())
                {
                    grpcReq = null
                });
                res.Data = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDto();
                result.Items.ForEach(item =>
                {
                    // Unlike LookupGetAll, Text has no empty-string fallback and takes
                    // DocCode.ToString() as it is.
                    res.Data.Items.Add(new CommonLookupResDto
                    {
                        Id = item.Id.ToString(),
                        Text = item.DocCode.ToString()
                    });
                });
            }
            catch (System.Exception ex)
            {
                // Logging and status handling match the other handlers, with LookupGetAllByIds as
                // the Action name.
                var exceptionDetails = ex.GetExceptionDetails();
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                    context.RequestHeaders.GetValue("CorrelationId"),
                    this.GetType().Name,
                    nameof(LookupGetAllByIds),
                    context.RequestHeaders.GetValue("TenantId")?.ToString(),
                    exceptionDetails,
                    ex.StackTrace);

                if (exceptionDetails != null)
                {
                    res.Status = exceptionDetails.StatusCode;
                    if (exceptionDetails.Errors is not null)
                    {
                        var errorsDict = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exceptionDetails.Errors));
                        errorsDict?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                        res.Errors.Add(exceptionDetails.Title, exceptionDetails.Detail);
                }
                else
                {
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }
            }
            // Callers must check Status, because a failed query still returns this message with
            // Errors filled and Data unset.
            return res;
        }
    }
}
