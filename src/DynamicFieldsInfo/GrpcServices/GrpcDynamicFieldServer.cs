/*
 * Exposes dynamic-field definitions and per-record field values over gRPC by turning each incoming
 * message into a MediatR command or query, sending it, and mapping the result back into a protobuf
 * response. Each RPC starts its response with Status 200 and changes it only in a catch block that
 * takes any exception. Failures are therefore reported inside the response message through Status,
 * Title and Errors, not as a gRPC error status. The lookup RPCs reuse the same queries as the full
 * RPCs but reduce each field to an Id/Text pair built from FieldLabel.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using Grpc.Core;
using Mapster;
using MapsterMapper;
using MediatR;
using Newtonsoft.Json;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.DeletingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.DeletingRecordDynamicFieldValues.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingAllDynamicFields.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingByIdDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingDocumentDynamicFieldWithValues.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingPageDynamicFields.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.SettingRecordDynamicFieldValues.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
using DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DynamicFieldsInfo.GrpcServices
{
    /// <summary>
    /// Overrides the RPCs of the generated gRPC base class, and every override follows one shape.
    /// It builds a response with Status 200 and sends a request through the mediator inside a try.
    /// On an exception it rewrites Status, Title and Errors instead of rethrowing.
    /// </summary>
    public class GrpcDynamicFieldServer : GrpcDynamicField.GrpcDynamicFieldBase
    {
        /// <summary>
        /// Written to in three places: the options dump in Add, the full request dump in Update,
        /// and the structured failure entry in each catch block.
        /// </summary>
        private readonly ILogger<GrpcDynamicFieldServer> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Each RPC reaches the feature handlers only through this mediator; the server itself
        /// stores no dynamic-field data.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Mapster mapper used in both directions: from request messages to commands, and from
        /// handler results to response types. The lookup RPCs skip it and build their Id/Text pairs
        /// by hand.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Stores the injected services as given; the class keeps no other fields, so nothing
        /// carries over from one call to the next.
        /// </summary>
        public GrpcDynamicFieldServer(ILogger<GrpcDynamicFieldServer> logger, IMediator mediator,
            IHttpContextAccessor httpContextAccessor
            , IMapper mapper
            )
        {
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _mediator = mediator;
            _mapper = mapper;
        }
        /// <summary>
        /// Maps the whole create request to an AddDynamicField command and sends it. It returns the
        /// created field with its options mapped again one by one.
        /// </summary>
        public override async Task<DynamicFieldResDtoMessage> Add(CreateDynamicFieldRequest r, ServerCallContext context)
        {
            var res = new DynamicFieldResDtoMessage();
            res.Status = StatusCodes.Status200OK;

            try
            {
                // Writes the serialized Options at warning level before any mapping, so the
                // options are logged even when mapping or the handler fails afterwards.
                _logger.LogWarning(JsonConvert.SerializeObject(r.Options));

                AddDynamicField command = new AddDynamicField();

                // The mapper builds a new command from r and replaces the instance created just
                // above. What the command contains therefore depends wholly on the Mapster
                // configuration for this pair of types.
                command = _mapper.Map<AddDynamicField>(r);

                // Any exception from the handler, validation failures included, skips the response
                // mapping below and goes to the catch block.
                var data = await _mediator.Send(command);

                res.Data = _mapper.Map<DynamicFieldResponse>(data);

                // As in Update and GetById, the list is cleared before the options are appended one at a time.
                res.Data.Options.Clear();
                // With null data or null Options the null-conditional chain adds nothing, so
                // Options stays empty after the clear. ToList copies the items before ForEach
                // walks them.
                data?.Options?.ToList().ForEach(item =>
                {
                    res.Data.Options.Add(_mapper.Map<DynamicFieldOptionsResponse>(item));
                });


            }
            catch (Exception ex)
            {
                // GetExceptionDetails turns the exception into a status code, title, detail and
                // errors. A null result is handled further down as an unrecognised failure.
                var errorDetail = ex.GetExceptionDetails();

                // The correlation and tenant ids come from request headers, not from the message
                // body. They appear in the log only when the caller sent those headers.
                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(Add), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        // Errors is serialized and then deserialized, which turns it into a
                        // dictionary of key to string array, and each array is joined with ", ".
                        // For example, {"Name":["required","too long"]} becomes Errors["Name"] =
                        // "required, too long". Any other JSON shape makes DeserializeObject throw
                        // inside the catch block, and that exception leaves the method.
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        // Without field-level errors, the response gets a single entry keyed by
                        // Title, with Detail as its value.
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
                    }

                }
                else
                {
                    // When no details could be derived, the response falls back to 500 and carries
                    // the raw exception message under the key "ex".
                    res.Status = StatusCodes.Status500InternalServerError;
                    res.Errors.Add("ex", ex.Message);
                }
            }
            // The response is returned on both paths. Callers must check Status, because the catch
            // block swallows the exception instead of ending the call with an error.
            return res;
        }

        /// <summary>
        /// Updates a field, its edited options and its deleted option ids through one
        /// UpdateDynamicField command, then returns the updated field in the same shape as Add.
        /// </summary>
        public override async Task<DynamicFieldResDtoMessage> Update(UpdateDynamicFieldRequest r, ServerCallContext context)
        {
            var res = new DynamicFieldResDtoMessage();
            res.Status = StatusCodes.Status200OK;

            try
            {
                // Logs the whole request before validation, so requests that fail the Id check are
                // recorded too.
                _logger.LogWarning($"Update DynamicField ({JsonConvert.SerializeObject(r)})");
                // A non-Guid Id is rejected before any mapping. The parsed id is not passed on;
                // the command gets its values from the mapper a few steps below.
                if (!Guid.TryParse(r.Id, out Guid id))
                {
                    // Thrown inside the try, so it is reported through the catch block in the same
                    // way as a validation error raised by a handler. Unlike GetById, the message
                    // leaves out the value that failed.
                    throw new ValidationException($"Id is invalid format ");
                }

                // A null Options is replaced by an empty RepeatedField, so lstOptions is an empty
                // list, never null. Each entry is mapped on its own to EditDynamicFieldOptions.
                var lstOptions = (r.Options ?? new Google.Protobuf.Collections.RepeatedField<EditDynamicFieldOptionsRequest>()).ToList().Select(f =>
                {
                    return _mapper.Map<EditDynamicFieldOptions>(f);
                }).ToList();

                // Only the Id of each deleted option is kept, and the mapper turns that list into
                // a List<Guid>. With no deleted options the result is an empty list.
                var LstDeletedOptions = _mapper.Map<List<Guid>>((r.DeletedOptions ?? new Google.Protobuf.Collections.RepeatedField<DeleteDynamicFieldOptionRequest>()).ToList().Select(f =>
                {
                    return f.Id;
                }).ToList());

                UpdateDynamicField command = new UpdateDynamicField();

                command = _mapper.Map<UpdateDynamicField>(r);
                // The command is mapped first and then gets Options and DeletedOptionIds assigned
                // by hand. If these steps were swapped, the mapper's output would replace the
                // lists built above.
                command.Options = lstOptions;
                command.DeletedOptionIds = LstDeletedOptions;

                var data = await _mediator.Send(command);

                res.Data = _mapper.Map<DynamicFieldResponse>(data);

                // As in Add, Options is refilled from data.Options, so it holds exactly one mapped
                // entry for each option the handler returned.
                res.Data.Options.Clear();
                data?.Options?.ToList().ForEach(item =>
                {
                    res.Data.Options.Add(_mapper.Map<DynamicFieldOptionsResponse>(item));
                });


            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(Update), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Deletes a field by id and reports only status information; none of the handler's result
        /// is copied into the response.
        /// </summary>
        public override async Task<CommondEmptyResDtoMessage> Delete(CommonActionByIdReqDto r, ServerCallContext context)
        {
            var res = new CommondEmptyResDtoMessage();
            res.Status = StatusCodes.Status200OK;

            try
            {

                // An empty or malformed Id fails the parse here and is returned through the catch
                // block without reaching the handler.
                if (!Guid.TryParse(r.Id, out Guid id))
                {
                    throw new ValidationException($"Id is invalid format ");
                }
                var command = new DeleteDynamicField(id);
                // The result is awaited so that any exception from the handler is caught. Success
                // is shown only by Status staying at 200.
                var data = await _mediator.Send(command);


            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(Delete), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Lists dynamic fields by passing the raw request to the query as grpcReq, so any
        /// filtering from the request is left to the handler.
        /// </summary>
        public override async Task<DynamicFieldListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context)
        {
            var res = new DynamicFieldListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                var data = await _mediator.Send(new GetAllDynamicFields() { grpcReq = r });

                res.Data = new DynamicFieldListResDto();
                // Each item is mapped directly. Unlike Add and GetById, its options are not
                // cleared and rebuilt, so their content comes only from the mapper.
                data.Items.ForEach(item =>
                {

                    res.Data.Items.Add(_mapper.Map<DynamicFieldResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(GetAll), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                // Unlike Add, this error path sets Status and Errors but leaves Title at its
                // default.
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Fetches one field by id and returns it with its options mapped again, in the same shape
        /// as Add and Update.
        /// </summary>
        public override async Task<DynamicFieldResDtoMessage> GetById(CommonActionByIdReqDto r, ServerCallContext context)
        {
            var res = new DynamicFieldResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {

                if (!Guid.TryParse(r.Id, out Guid id))
                {
                    // The invalid value is repeated in the message, so the caller can see exactly
                    // which input failed to parse.
                    throw new ValidationException($"Id is invalid format {r.Id}");
                }

                var command = new GetByIdDynamicField(id);
                // The handler alone decides what happens for an id that parses but matches no
                // field; this method only forwards the outcome or the exception.
                var data = await _mediator.Send(command);

                res.Data = _mapper.Map<DynamicFieldResponse>(data);

                // Clearing and refilling gives one mapped option for each entry in data.Options,
                // whatever the mapper put into the list.
                res.Data.Options.Clear();
                data?.Options?.ToList().ForEach(item =>
                {
                    res.Data.Options.Add(_mapper.Map<DynamicFieldOptionsResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(GetById), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Returns one page of fields. PageInfo is copied from the query result unchanged, so all
        /// paging values are computed by the handler.
        /// </summary>
        public override async Task<DynamicFieldPageResDtoMessage> GetPage(CommonGetPageReqDto r, ServerCallContext context)
        {
            var res = new DynamicFieldPageResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            { 
                var data = await _mediator.Send(new GetPageDynamicFields() { grpcReq = r});
                res.Data = new DynamicFieldPageResDto()
                {
                    PageInfo = data.PageInfo
                };
                // Items are added to the response in the order the handler returned them.
                data.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DynamicFieldResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(GetPage), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                // This error path sets Title as well as Status, matching the single-item RPCs
                // rather than GetAll.
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Runs the same paged query as GetPage, but reduces each field to an Id/Text pair for
        /// selection lists.
        /// </summary>
        public override async Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto r, ServerCallContext context)
        {
            var res = new CommonLookupPageResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                // Search is passed to the constructor and also inside grpcReq; how the handler
                // combines the two is decided there.
                var command = new GetPageDynamicFields(search: r.Search) { grpcReq = r };

                var data = await _mediator.Send(command);
                res.Data = new CommonLookupPageResDto()
                {
                    PageInfo = data.PageInfo
                };
                // Each item becomes an Id/Text pair: Id is the field id as a string and Text is
                // its FieldLabel. Paging information is kept, so a lookup page matches the full
                // page it came from.
                data?.Items.ForEach(item =>
                {
                    res.Data.Items.Add(new CommonLookupResDto()
                    {
                        Id = item.Id.ToString(),
                        Text = item.FieldLabel.ToString(),
                    });
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(LookupGetPage), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Lists all fields as Id/Text pairs, with the search text passed to the query explicitly
        /// as well as inside the request.
        /// </summary>
        public override async Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context)
        {
            var res = new CommonLookupListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                var command = new GetAllDynamicFields(search: r.Search) { grpcReq = r };
                var data = await _mediator.Send(command);

                res.Data = new CommonLookupListResDto();
                // Items is copied with ToList before it is walked, and each field is reduced to
                // its id string and FieldLabel.
                data.Items.ToList().ForEach(item =>
                {
                    res.Data.Items.Add(new CommonLookupResDto()
                    {
                        Id = item.Id.ToString(),
                        Text = item.FieldLabel.ToString() ?? ""
                    });
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(LookupGetAll), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                // As in GetAll, Title is not set here; the caller gets only Status and Errors.
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Fetches fields for a list of ids. grpcReq is set to null, so the ids are the only input
        /// this RPC gives the query.
        /// </summary>
        public override async Task<DynamicFieldListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
        {

            var res = new DynamicFieldListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                // r.Ids is copied into a list as received. An empty list is passed on unchanged,
                // and its meaning is left to the handler.
                var command = new GetAllDynamicFields(Ids: r.Ids.ToList()) { grpcReq = null };
                var data = await _mediator.Send(command);
                res.Data = new DynamicFieldListResDto();
                data.Items.ForEach(item =>
                {

                    // Each field is mapped in full, options included as the mapper produces them,
                    // unlike the lookup variant below.
                    res.Data.Items.Add(_mapper.Map<DynamicFieldResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(GetAllByIds), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Returns the fields for a list of ids as Id/Text pairs, using the same id-only query as
        /// GetAllByIds.
        /// </summary>
        public override async Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context)
        {

            var res = new CommonLookupListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                var command = new GetAllDynamicFields(Ids: r.Ids.ToList()) { grpcReq = null };
                var data = await _mediator.Send(command);
                res.Data = new CommonLookupListResDto();
                // One lookup entry is built for each returned item; FieldLabel becomes Text and
                // the field id becomes Id.
                data.Items.ForEach(item =>
                {
                    res.Data.Items.Add(new CommonLookupResDto()
                    {
                        Id = item.Id.ToString(),
                        Text = item.FieldLabel.ToString(),
                    });
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(LookupGetAllByIds), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Looks up a single field by id and returns it as an Id/Text pair.
        /// </summary>
        public override async Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context)
        {
            var res = new CommonLookupResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                if (!Guid.TryParse(r.Id, out Guid id))
                {
                    throw new ValidationException($"Id is invalid format {r.Id}");
                }

                var command = new GetByIdDynamicField(id);
                var data = await _mediator.Send(command);
                // If the handler returns null, reading data.Id throws, and the call is reported
                // through the catch block with whatever status GetExceptionDetails assigns.
                res.Data = new CommonLookupResDto()
                {
                    Id = data.Id.ToString(),
                    Text = data.FieldLabel.ToString()

                };
            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(LookupGetById), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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


        #region DynamicFieldValue
        /// <summary>
        /// Writes a record's dynamic field values and returns the resulting list of fields with
        /// their values.
        /// </summary>
        public override async Task<DynamicFieldWithValueListResDtoMessage> SetDynamicFieldValue(SetDynamicFieldValueRequest r, ServerCallContext context)
        {
            var res = new DynamicFieldWithValueListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {

                // The whole request is turned by the mapper into SetRecordDynamicFieldValues, so
                // every value the handler needs must be covered by that mapping.
                var command = _mapper.Map<SetRecordDynamicFieldValues>(r);
                var data = await _mediator.Send(command);

                res.Data = new DynamicFieldWithValueListResDto();

                // The returned items are mapped one by one into the response, in the order the
                // handler gave them.
                data.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DynamicFieldWithValueResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(SetDynamicFieldValue), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Reads the dynamic fields of a document together with the values stored for one record.
        /// </summary>
        public override async Task<DynamicFieldWithValueListResDtoMessage> GetDocumentDynamicFieldWithValues(DocumentDynamicFieldWithValuesRequest r, ServerCallContext context)
        {
            var res = new DynamicFieldWithValueListResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {

                // An unset DocumentId becomes 0 and an empty RecordId becomes Guid.Empty. For
                // example, DocumentId unset with RecordId "" sends (0, DocCode, Guid.Empty). A
                // RecordId that is non-empty but malformed makes Guid.Parse throw, and the failure
                // goes to the catch block.
                var command = new GetDocumentDynamicFieldWithValues(r.DocumentId ?? 0, r.DocCode
                    , string.IsNullOrEmpty(r.RecordId) ? Guid.Empty : Guid.Parse(r.RecordId));
                var data = await _mediator.Send(command);

                res.Data = new DynamicFieldWithValueListResDto();
                data.Items.ForEach(item =>
                {
                    res.Data.Items.Add(_mapper.Map<DynamicFieldWithValueResponse>(item));
                });

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(GetDocumentDynamicFieldWithValues), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        /// Deletes all dynamic field values stored for one record of a document and returns only
        /// status information.
        /// </summary>
        public override async Task<CommondEmptyResDtoMessage> DeleteRecordDynamicFieldValues(DocumentDynamicFieldWithValuesRequest r, ServerCallContext context)
        {
            var res = new CommondEmptyResDtoMessage();
            res.Status = StatusCodes.Status200OK;
            try
            {
                // An empty or malformed RecordId is rejected here, so the command below is built
                // only once RecordId holds a valid Guid.
                if (!Guid.TryParse(r.RecordId, out Guid id))
                {
                    throw new ValidationException($"RecordId is invalid format ");
                }
                // Takes the same three inputs as the document query: DocumentId with 0 as its
                // default, DocCode, and the record Guid.
                var command = new DeleteRecordDynamicFieldValues(r.DocumentId ?? 0, r.DocCode
                    , string.IsNullOrEmpty(r.RecordId) ? Guid.Empty : Guid.Parse(r.RecordId));
                // The result is awaited only so that exceptions reach the catch block; the
                // response carries no data from it.
                var data = await _mediator.Send(command);

            }
            catch (Exception ex)
            {
                var errorDetail = ex.GetExceptionDetails();

                _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                                  context.RequestHeaders.GetValue("CorrelationId"),
                                  GetType().Name, nameof(DeleteRecordDynamicFieldValues), context.RequestHeaders.GetValue("TenantId")?.ToString(), errorDetail, ex.StackTrace);
                if (errorDetail != null)
                {
                    res.Status = errorDetail.StatusCode;
                    res.Title = errorDetail.Title;
                    if (errorDetail.Errors != null)
                    {
                        var validationErrors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(errorDetail.Errors));

                        validationErrors?.ToList().ForEach(f =>
                        {
                            res.Errors.Add(f.Key, string.Join(", ", f.Value));
                        });
                    }
                    else
                    {
                        res.Errors.Add(errorDetail.Title, errorDetail.Detail);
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
        #endregion
    }
}
