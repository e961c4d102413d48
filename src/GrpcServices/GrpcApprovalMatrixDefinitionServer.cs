/*
 * Exposes approval-matrix create, update, delete, get-by-id, list, page and lookup operations as
 * gRPC calls. Each call turns the request message into a MediatR command or query, sends it, and
 * maps the handler result into the protobuf reply with Mapster. Every method has the same shape:
 * build a reply with Status 200, do the work inside a try, and on any exception log it with the
 * correlation and tenant headers, then rewrite Status and Errors from the exception details.
 * Failures therefore reach the client as ordinary replies carrying an HTTP-style status code, not
 * as gRPC status errors. Nothing is kept between calls besides the injected services.
 */
using BuildingBlocks.Exceptions;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NPOI.SS.Formula.Functions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using Grpc.Core;

namespace CustomSharedLib.GrpcServices;
/// <summary>
/// The overrides must keep the signatures declared by the ApprovalMatrixDefinitionV1 service base
/// class. The reply message types come from that contract, so adding a field to a reply means
/// changing the proto as well as this code.
/// </summary>
public class GrpcApprovalMatrixDefinitionServer : ApprovalMatrixDefinitionV1.ApprovalMatrixDefinitionV1Base
{
    private readonly ILogger<GrpcApprovalMatrixDefinitionServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;
    /// <summary>
    /// Dependencies come from dependency injection and are stored as given, with no null checks, so
    /// a missing registration fails when the service is resolved.
    /// </summary>
    public GrpcApprovalMatrixDefinitionServer(ILogger<GrpcApprovalMatrixDefinitionServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    {
        _logger = logger; _httpContextAccessor = httpContextAccessor; _mediator = mediator; _mapper = mapper;
    }

    // Add

    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage> Add(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.AddApprovalMatrixReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage();
        // Success is the default status, and only the catch block changes it. The reply reports
        // 200 only if the whole try block finishes.
        res.Status = StatusCodes.Status200OK;
        try
        {
            // Arguments are passed by position, so their order must match the command constructor.
            // Add passes Subject before Notes while Update passes Notes first, so check each
            // constructor when editing either call.
            var iReq = new CustomSharedLib.ApprovalMatrixIntegration.Features.AddingApprovalMatrix.V1.AddApprovalMatrix(r.ModelName, r.ApprovalDefinitionId, r.Amount, r.Subject, r.Details, r.Url, r.Notes);
            var result = await _mediator.Send(iReq);
            // Data is assigned only after Send returns. If the handler throws, Data stays unset
            // and the client sees only Status, Title and Errors.
            res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(result);
        }
        catch (Exception ex)
        {
            // exDetails can be null. In that case the raw exception message is returned under the
            // key "ex" with Status 500.
            var exDetails = ex.GetExceptionDetails();
            // The failure is logged at Warning level. CorrelationId and TenantId are read from the
            // incoming gRPC metadata, and exDetails is logged as a structured value next to the
            // raw stack trace.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Add", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                // Status and Title are taken from the exception details as-is, so the client
                // receives whatever code the details carry in place of the default 200.
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors != null)
                {
                    // Serializing and then deserializing turns Errors, whatever its runtime type,
                    // into a Dictionary<string, string[]>. For example, an Errors object holding
                    // Amount with "required" and "must be positive" becomes one key, Amount, with
                    // a two-element array.
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    // The reply's error map holds one string per key, so each key's messages are
                    // joined with ", ". The example above becomes Amount => "required, must be
                    // positive".
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else { res.Errors.Add(exDetails.Title, exDetails.Detail); }
            }
            else { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }
        // The reply is returned on both the success and the failure path, so the caller always
        // gets a message and must check Status.
        return res;
    }

    // Update

    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage> Update(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.UpdateApprovalMatrixReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            // A malformed Id, such as "abc", fails TryParse. The validation exception is thrown
            // inside the try, so it goes through the same catch and comes back as a reply rather
            // than escaping the call.
            if (!Guid.TryParse(r.Id, out Guid ID)) { throw new BuildingBlocks.Exceptions.ValidationException("Id is invalid format ", StatusCodes.Status400BadRequest); }
            // The parsed Guid replaces the string Id from the request. The remaining fields are
            // passed by position in the order this command's constructor expects.
            var iReq = new CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1.UpdateApprovalMatrix(ID, r.ApprovalDefinitionId, r.Amount, r.Notes, r.Subject, r.Details, r.Url, r.IsEnabled);
            var result = await _mediator.Send(iReq);
            res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(result);
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Update", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else { res.Errors.Add(exDetails.Title, exDetails.Detail); }
            }
            else { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }
        return res;
    }

    // Delete

    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage> Delete(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            if (!Guid.TryParse(r.Id, out Guid ID)) { throw new BuildingBlocks.Exceptions.ValidationException("Id is invalid format ", StatusCodes.Status400BadRequest); }
            // Delete still maps the handler result into Data, so a successful delete returns the
            // same reply shape as Add and Update.
            var iReq = new CustomSharedLib.ApprovalMatrixIntegration.Features.DeletingApprovalMatrix.V1.DeleteApprovalMatrix(ID);
            var result = await _mediator.Send(iReq);
            res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(result);
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "Delete", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else { res.Errors.Add(exDetails.Title, exDetails.Detail); }
            }
            else { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }
        return res;
    }

    // GetById

    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage> GetById(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixResMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            if (!Guid.TryParse(r.Id, out Guid ID)) { throw new BuildingBlocks.Exceptions.ValidationException("Id is invalid format ", StatusCodes.Status400BadRequest); }
            // Like Delete, the Id is parsed above, so only a valid Guid ever reaches this query.
            var iReq = new CustomSharedLib.ApprovalMatrixIntegration.Features.GettingByIdApprovalMatrix.V1.GetByIdApprovalMatrix(ID);
            var result = await _mediator.Send(iReq);
            res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(result);
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetById", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else { res.Errors.Add(exDetails.Title, exDetails.Detail); }
            }
            else { res.Status = StatusCodes.Status500InternalServerError; res.Errors.Add("ex", ex.Message); }
        }
        return res;
    }

    // GetAll

    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixListResMessage> GetAll(App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixListResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixListResMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            // The raw gRPC request is attached to the query as grpcReq, so any filtering or
            // sorting it carries is read by the handler, not here.
            var result = await _mediator.Send(new CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1.GetAllApprovalMatrix()
            { grpcReq = r });
            // Data is created before the items are mapped. If mapping throws partway through, the
            // reply keeps the items already added alongside the error status.
            res.Data = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixListRes();
            result.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(item));
            });
           
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetAll", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
            if (exDetails != null)
            {
                // List replies copy only Status and Errors from the exception details. Title is
                // not set here, unlike the single-item methods.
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
        return res;
    }

    // GetPage
    public override async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixPageResMessage> GetPage(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixPageResMessage res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixPageResMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            var result = await _mediator.Send(new CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1.GetPageApprovalMatrix()
            { grpcReq = r });
            res.Data = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixPageRes();
            // pageInfo is assigned directly, not through the mapper, so the handler's result must
            // already hold the protobuf page-info type.
            res.Data.PageInfo = result.pageInfo;
            result.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.ApprovalMatrixRes>(item));
            });
          
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "GetPage", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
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
        return res;
    }

    /// <summary>
    /// Reuses the same get-all query and request passing as GetAll, but projects each item to a
    /// plain Id/Text pair for lookup lists instead of the full approval-matrix reply.
    /// </summary>
    public override async Task<App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage> LookupGetAll(App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r, ServerCallContext context)
    {
        App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage res = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage();
        res.Status = StatusCodes.Status200OK;
        try
        {
            var result = await _mediator.Send(new CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1.GetAllApprovalMatrix()
            { grpcReq = r });
            res.Data = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDto();
            // Id is the Guid formatted with ToString and Text is the item's ModelName. A handler
            // returning no items yields an empty Items list with Status 200.
            res.Data.Items.AddRange(result.Items.Select(item => new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDto
            {
                Id = item.Id.ToString(),
                Text = item.ModelName.ToString() ?? ""
            }).ToList());
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
                        context.RequestHeaders.GetValue("CorrelationId"), this.GetType().Name, "LookupGetAll", context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);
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
        return res;
    }
}
