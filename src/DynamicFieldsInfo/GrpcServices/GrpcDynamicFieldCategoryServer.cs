/*
 * Exposes dynamic field category operations over gRPC. Each method turns an incoming protobuf
 * request into a MediatR request, sends it, and maps the result back into a protobuf response
 * envelope. Every method follows the same shape: create a response with Status 200, do the work
 * inside a try block, and on an exception overwrite the status and fill the Errors map (and, in
 * most methods, the Title) from the exception details instead of rethrowing. Single id strings are
 * checked with Guid.TryParse before anything is sent, and Mapster's IMapper converts between
 * protobuf messages and the feature request and result types. The lookup variants return only id
 * and CategoryName text pairs rather than full category records.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using Ardalis.GuardClauses;
using BuildingBlocks.Exceptions;
using Google.Protobuf.Collections;
using Grpc.Core;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.DeletingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingAllDynamicFieldCategories.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingByIdDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.GettingPageDynamicFieldCategories.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.UpdatingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace CustomSharedLib.DynamicFieldsInfo.GrpcServices
{
    /// <summary>
    /// Each override answers one RPC declared by the generated GrpcDynamicFieldCategoryBase. The
    /// work itself is done by whatever handles the MediatR requests, so this class only translates
    /// message shapes and exception details.
    /// </summary>
    public class GrpcDynamicFieldCategoryServer :
        GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryBase
    {
        /// <summary>
        /// Injected dependencies. _mediator and _mapper carry the requests and results in the
        /// methods below, and _logger records every caught exception.
        /// </summary>
        private readonly ILogger<GrpcDynamicFieldCategoryServer> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IMediator _mediator;
        private readonly IMapper _mapper;
        public GrpcDynamicFieldCategoryServer(ILogger<GrpcDynamicFieldCategoryServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
        {
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _mediator = mediator;
            _mapper = mapper;
        }
            /// <summary>
            /// Creates a category. The whole gRPC request is mapped to an AddDynamicFieldCategory
            /// command and sent through MediatR, and the returned value is mapped to the protobuf
            /// DynamicFieldCategoryResponse that goes into Data.
            /// </summary>
            public override async Task<DynamicFieldCategoryResDtoMessage> Add(CreateDynamicFieldCategoryRequest r, ServerCallContext context)
            {
                // Status is preset to 200 and only the catch block changes it. A successful call
                // therefore returns 200 with Data filled and Errors left empty.
                var res = new DynamicFieldCategoryResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                // The mapping and the send both sit inside this try, so a mapping failure is
                // reported through the same error envelope as a handler failure.
                try
                {
                   var  query = _mapper.Map<AddDynamicFieldCategory>(r);
                    var result = await _mediator.Send(query);
                    // The full namespace selects the protobuf DTO type explicitly for the mapper's
                    // target.
                    res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(result);
                    
                }
                catch (Exception ex)
                {
                    // GetExceptionDetails yields either a details object with StatusCode, Title,
                    // Detail and Errors, or null. The null case is handled by the final else,
                    // which reports 500.
                    var detailEx = ex.GetExceptionDetails();
                    // Correlation and tenant ids are read from the gRPC request headers.
                    // Metadata.GetValue returns null for a missing header, so a call without these
                    // headers is still logged, with empty values. Action names the method, here
                    // "Add", so entries can be told apart.
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Add", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    // Nothing is rethrown, so the gRPC call itself completes with status OK.
                    // Callers must read failure from the Status field. Without details, the
                    // response gets 500 and the raw exception message under the key "ex".
                    if (detailEx != null)
                    {
                        // The response status mirrors the status carried by the exception details.
                        // A validation failure and a missing record can therefore come back with
                        // different codes in the same message type.
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        // Per-field Errors, when present, are used instead of the single Title and
                        // Detail pair. Otherwise one entry keyed by Title holds Detail.
                        if (detailEx.Errors != null)
                        {
                            // Errors is round-tripped through JSON to get a plain
                            // Dictionary<string, string[]> whatever its declared type. For
                            // example, {"CategoryName": ["is required", "is too long"]} comes back
                            // as one dictionary entry with a two-element array.
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            // Each array is joined with ", " because the protobuf Errors map holds
                            // one string per key. The example above becomes Errors["CategoryName"]
                            // = "is required, is too long". The null-conditional covers JSON that
                            // deserializes to null.
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Updates a category. The id is checked as a Guid first, then the whole request is
            /// mapped to an UpdateDynamicFieldCategory command, and the returned value is mapped
            /// into Data just as in Add.
            /// </summary>
            public override async Task<DynamicFieldCategoryResDtoMessage> Update(UpdateDynamicFieldCategoryRequest r, ServerCallContext context)
            {
                var res = new DynamicFieldCategoryResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // The request is serialized into the log before any validation, so even a
                    // request rejected for a bad id appears in the log.
                    _logger.LogWarning("Update DynamicFieldCategory (" + JsonConvert.SerializeObject(r) + ")");
                    // The Guid check only gates the call; the command is still built from the
                    // request by the mapper. For example, r.Id "123" fails to parse and no command
                    // is sent.
                    if (! Guid.TryParse(r.Id, out Guid id))
                    {
                        // Thrown inside the try so the shared catch block turns it into the
                        // response envelope instead of letting it escape the RPC.
                        throw new ValidationException("Id is invalid format ", StatusCodes.Status400BadRequest, null);
                    }
                    
                    var  query = _mapper.Map<UpdateDynamicFieldCategory>(r);
                    var result = await _mediator.Send(query);
                    res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(result);
                   
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "Update".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Update", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Deletes a category. The command is built directly from the parsed Guid rather than
            /// through the mapper, and the response carries only Status, Title and Errors.
            /// </summary>
            public override async Task<CommondEmptyResDtoMessage> Delete(CommonActionByIdReqDto r, ServerCallContext context)
            {
                var res = new CommondEmptyResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // An empty or malformed id stops here with a 400 ValidationException, before
                    // anything reaches MediatR.
                    if (! Guid.TryParse(r.Id, out Guid id))
                    {
                        throw new ValidationException("Id is invalid format ", StatusCodes.Status400BadRequest, null);
                    }
                    
                    var  query = new DeleteDynamicFieldCategory (id);
                    // Awaiting the send lets any handler exception reach the catch block below.
                    // The empty response type has no Data to fill on success.
                    var result = await _mediator.Send(query);
                   
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "Delete".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Delete", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Returns every matching category in full. The query gets null ids, an empty search
            /// string and false, with the original request attached through grpcReq.
            /// </summary>
            public override async Task<DynamicFieldCategoryListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context)
            {
                var res = new DynamicFieldCategoryListResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // grpcReq is set with an object initializer after construction, so the request
                    // object reaches the query next to the constructor arguments.
                    var query = new GetAllDynamicFieldCategories(null, "", false)
                                                                                                                                                                {grpcReq = r};
                        var result = await _mediator.Send(query);
                        // Data is created before the loop, so an empty result yields an empty
                        // Items list rather than a missing Data.
                        res.Data = new DynamicFieldCategoryListResDto();    
                        // Items is a protobuf repeated field with no setter, so each result item
                        // is mapped on its own and added.
                        result.Items.ForEach(item =>
                        {
                            res.Data.Items.Add(_mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(item));
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "GetAll".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetAll", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        // This catch sets Status and Errors only; no Title is copied into the
                        // response here.
                        res.Status = detailEx.StatusCode;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Fetches one category by id and maps the result into Data. The id must parse as a
            /// Guid first.
            /// </summary>
            public override async Task<DynamicFieldCategoryResDtoMessage> GetById(CommonActionByIdReqDto r, ServerCallContext context)
            {
                var res = new DynamicFieldCategoryResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    if (! Guid.TryParse(r.Id, out Guid id))
                    {
                        // The rejected text is appended to the message, so an id of "abc" produces
                        // "Id is invalid format abc".
                        throw new ValidationException("Id is invalid format " +r.Id, StatusCodes.Status400BadRequest, null);
                    }
                    
                    // Built directly from the parsed Guid, like Delete, rather than through the
                    // mapper.
                    var  query = new GetByIdDynamicFieldCategory (id);
                    var result = await _mediator.Send(query);
                    res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(result);
                    
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "GetById".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetById", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Returns one page of categories. The query is built the same way as in GetAll, with
            /// null ids, an empty search string, false and the request in grpcReq, but it is a page
            /// query.
            /// </summary>
            public override async Task<DynamicFieldCategoryPageResDtoMessage> GetPage(CommonGetPageReqDto r, ServerCallContext context)
            {
                var res = new DynamicFieldCategoryPageResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    var query = new GetPageDynamicFieldCategories(null, "", false)
                                                                                                                                                                {grpcReq = r};
                        var result = await _mediator.Send(query);
                        // PageInfo is copied from the result as it is, so paging numbers come
                        // entirely from the handler's result. The items are then mapped one by one
                        // into the repeated field.
                        res.Data = new DynamicFieldCategoryPageResDto() { PageInfo = result.PageInfo};    
                        result.Items.ForEach(item =>
                        {
                            res.Data.Items.Add(_mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(item));
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "GetPage".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetPage", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
        #region lookup
            /// <summary>
            /// Paged lookup. Unlike GetPage, it passes the request's Search text and true to the
            /// query, and reduces each item to its Id and CategoryName.
            /// </summary>
            public override async Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto r, ServerCallContext context)
            {
                var res = new CommonLookupPageResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // r.Search is passed as the constructor's search argument, while GetPage
                    // passes an empty string there.
                    var query = new GetPageDynamicFieldCategories(null, r.Search, true){grpcReq = r};
                    var result = await _mediator.Send(query);
                    // Data and PageInfo are set before the items are added, so an empty page still
                    // reports its paging details.
                    res.Data = new CommonLookupPageResDto() { PageInfo = result.PageInfo };                       
                        result?.Items.ForEach(item =>
                        {
                            // Each lookup entry holds only the id as a string and the category
                            // name as Text.
                            res.Data.Items.Add(new CommonLookupResDto()
                            {
                                Id = item.Id.ToString(),
                                Text = item.CategoryName.ToString()
                            });
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "LookupGetPage".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "LookupGetPage", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Unpaged lookup over the GetAll query. It passes r.Search and true and returns id and
            /// text pairs.
            /// </summary>
            public override async Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context)
            {
                var res = new CommonLookupListResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    var query = new GetAllDynamicFieldCategories(null, r.Search, true){grpcReq = r};
                    var result = await _mediator.Send(query);
                        res.Data = new CommonLookupListResDto();  
                        // Items is copied with ToList before iterating, and each item becomes one
                        // CommonLookupResDto.
                        result!.Items.ToList().ForEach(item =>
                        {
                            res.Data.Items.Add(new CommonLookupResDto()
                            {
                                Id = item.Id.ToString(),
                                Text = item.CategoryName.ToString() ?? ""
                            });
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "LookupGetAll".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "LookupGetAll", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        // As in GetAll, this catch copies no Title into the response.
                        res.Status = detailEx.StatusCode;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Returns full categories for a set of ids. The ids are passed to the query as a list
            /// exactly as received, with no Guid check in this method, and grpcReq is explicitly
            /// null.
            /// </summary>
            public override async Task<DynamicFieldCategoryListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
            {
                var res = new DynamicFieldCategoryListResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // An empty search string and false match the non-lookup GetAll call; only the
                    // id list differs.
                    var query = new GetAllDynamicFieldCategories(r.Ids.ToList(), "", false){grpcReq = null};
                    var result = await _mediator.Send(query);
                        // Data is created before the loop, so ids that match nothing give an empty
                        // Items list.
                        res.Data = new DynamicFieldCategoryListResDto();    
                        result.Items.ForEach(item =>
                        {
                            res.Data.Items.Add(_mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DynamicFieldCategoryResponse>(item));
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "GetAllByIds".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetAllByIds", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Lookup form of GetAllByIds. It uses the same id list with the flag set to true, and
            /// each item is reduced to id and CategoryName text.
            /// </summary>
            public override async Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
            {
                var res = new CommonLookupListResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // The id list is passed as received, without Guid parsing, and grpcReq is null
                    // as in GetAllByIds.
                    var query = new GetAllDynamicFieldCategories(r.Ids.ToList(), "", true)
                    {grpcReq = null};
                    var result = await _mediator.Send(query);
                        res.Data = new CommonLookupListResDto();  
                        result.Items.ForEach(item =>
                        {
                            // Each result becomes a CommonLookupResDto with the id as a string and
                            // CategoryName as Text.
                            res.Data.Items.Add(new CommonLookupResDto()
                            {
                                Id = item.Id.ToString(),
                                Text = item.CategoryName.ToString()
                            });
                        });
                                                     
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "LookupGetAllByIds".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "LookupGetAllByIds", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
            /// <summary>
            /// Lookup form of GetById. It runs the same Guid check and the same
            /// GetByIdDynamicFieldCategory query, but returns only Id and CategoryName instead of
            /// the mapped full record.
            /// </summary>
            public override async Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context)
            {
                var res = new CommonLookupResDtoMessage
                {
                    Status = StatusCodes.Status200OK
                };

                try
                {
                    // A malformed id throws a 400 ValidationException carrying the offending text,
                    // as in GetById.
                    if (!Guid.TryParse(r.Id, out Guid id))
                    {
                        throw new ValidationException("Id is invalid format " + r.Id, StatusCodes.Status400BadRequest, null);
                    }
                    
                    var query = new GetByIdDynamicFieldCategory(id);
                    var result = await _mediator.Send(query);
                    // The lookup entry is built by hand from the result rather than through the
                    // mapper.
                    res.Data = new CommonLookupResDto()
                    {
                        Id = result.Id.ToString(),
                        Text = result.CategoryName.ToString()
                    };
                    
                }
                catch (Exception ex)
                {
                    var detailEx = ex.GetExceptionDetails();
                    // Same logging shape as in Add, with Action set to "LookupGetById".
                    _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "LookupGetById", context.RequestHeaders.GetValue("TenantId") ?.ToString(), detailEx, ex.StackTrace);
                    if (detailEx != null)
                    {
                        res.Status = detailEx.StatusCode;
                        res.Title = detailEx.Title;

                        if (detailEx.Errors != null)
                        {
                            var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(
                                    JsonConvert.SerializeObject(detailEx.Errors));
                    
                            errors?.ToList().ForEach(f => res.Errors.Add(f.Key, string.Join(", ", f.Value)));
                            }
                        else
                            res.Errors.Add(detailEx.Title, detailEx.Detail);
                    }
                    else
                        { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
                }

                return res;


            }
        #endregion

    }
}
