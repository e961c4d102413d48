/*
 * Exposes gRPC calls that add, delete, list and page document files, each turning the protobuf
 * request into a mediator command or query and mapping the result back with Mapster. Request
 * checks run inside the try block and throw ValidationException with a 400 status. Bad input
 * therefore reaches the caller through the same catch path as handler failures: a logged warning
 * plus Status, Title and an Errors map on the response. Status begins at 200 and Data is filled
 * only after the mediator call succeeds. The two listing calls require a docCode filter and accept
 * an optional recordId filter.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentFileInfo.Features.CreatingDocumentFile.V1;
using CustomSharedLib.DocumentFileInfo.Features.DeletingDocumentFile.V1;
using CustomSharedLib.DocumentFileInfo.Features.GettingAllDocumentFiles.V1;
using CustomSharedLib.DocumentFileInfo.Features.GettingPageDocumentFiles.V1;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.Customsharedlib.v1;
using App.Grpc.Protobuf.Customsharedlib.v1.DTO;
using Com = App.Grpc.Protobuf.Common.v1.DTO;
using Grpc.Core;
using Mapster;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;

namespace CustomSharedLib.GrpcServices.V1;

public class GrpcDocumentFileServer
    (ILogger<GrpcDocumentFileServer> logger
    ,IMediator mediator
    ,IHttpContextAccessor httpContextAccessor
    ,MapsterMapper.IMapper mapper)
    : DocumentFile.DocumentFileBase
{
    private readonly ILogger<GrpcDocumentFileServer> _logger = logger;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IMediator _mediator = mediator;
    private readonly MapsterMapper.IMapper _mapper = mapper;

    public async override Task<DocumentFileResDtoMessage> Add(CreateDocumentFileRequest r, ServerCallContext context)
    {
        // The reply is always returned normally; the caller learns of failure only from Status,
        // Title and Errors.
        DocumentFileResDtoMessage res = new DocumentFileResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            // RecordId arrives as a string, so text that Guid.TryParse cannot read is rejected
            // with a 400 before any command is built or sent.
            if (!Guid.TryParse(r.RecordId, out Guid recordId))
            {
                throw new ValidationException("RecordId is invalid format ", CommonConstants.StatusCode_400);
            }

            // Arguments go to CreateDocumentFile by position, so their order must match its
            // constructor: doc code, record id, file name, URL, type, size in KB, notes and MD5.
            var _qry = new CreateDocumentFile(r.DocCode, recordId, r.FileName, r.FileUrl, r.FileType, r.FileSizeKB, r.Notes, r.MD5);
            var _qryRes = await _mediator.Send(_qry);
            // Whatever the command returns is mapped to DocumentFileResponse and becomes Data; on
            // any earlier exception Data stays unset.
            res.Data = _mapper.Map<DocumentFileResponse>(_qryRes);
        }
        catch (Exception ex)
        {
            var _exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(Add)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                res.Status = _exceptionDetails.StatusCode;
                // Title is copied here as well as into the error map, so the caller gets a summary
                // line even when per-field errors are present.
                res.Title = _exceptionDetails.Title;
                if (_exceptionDetails.Errors is not null)
                {
                    // The JSON round trip reshapes Errors into string keys with string arrays,
                    // then joins each array with ", ", e.g. {"FileName": ["required"]} becomes
                    // FileName = "required".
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
                    // With no per-field errors, the title and detail form a single map entry.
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

    public async override Task<Com.CommondEmptyResDtoMessage> Delete(Com.CommonActionByIdReqDto r, ServerCallContext context)
    {
        // This reply has no Data; success is shown only by Status remaining 200.
        Com.CommondEmptyResDtoMessage res = new Com.CommondEmptyResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            // ToGuidOrNull must yield a Guid and that Guid must not be Guid.Empty; either failure
            // becomes a 400 whose message echoes the raw Id.
            if (r.Id.ToGuidOrNull() is not Guid _FileId || _FileId == Guid.Empty)
            {
                throw new ValidationException($"Id is empty or invalid format ({r.Id})!", CommonConstants.StatusCode_400);
            }

            var _qry = new DeleteDocumentFile(_FileId);
            // The handler's result is not used; only an exception thrown by the handler changes
            // the reply.
            var _qryRes = await _mediator.Send(_qry);          
        }
        catch (Exception ex)
        {
            var _exceptionDetails = ex.GetExceptionDetails();
            // The log fields match the other calls, with Delete as the Action so failures can be
            // told apart by call.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(Delete)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                res.Status = _exceptionDetails.StatusCode;
                res.Title = _exceptionDetails.Title;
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

    public async override Task<DocumentFileListResDtoMessage> GetAll(Com.CommonGetAllReqDto r, ServerCallContext context)
    {
        DocumentFileListResDtoMessage res = new DocumentFileListResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            string docCode =  string.Empty;

            // Filters is looked up by the exact key "docCode", and a missing key or an empty value
            // both lead to the 400 below.
            if (r.Filters.TryGetValue("docCode", out var _docCodeValue))
            {
                docCode = _docCodeValue.Value;
            }           

            if(string.IsNullOrEmpty( docCode))
            {
                throw new ValidationException($"docCode must be given in filters!", CommonConstants.StatusCode_400);
            }

            Guid? recordId = null;
            // recordId is optional: a missing key or text that is not a Guid both leave it null
            // without any error, and that null is what the query receives.
            if (r.Filters.TryGetValue("recordId", out var _id) && Guid.TryParse(_id.Value,out var _recordId))
            {                
                recordId = _recordId;
            }

            // The third constructor argument is passed as null, and r.Search plus the full request
            // travel with the query.
            var _qry = new GetAllDocumentFiles(docCode, recordId, null, r.Search) { grpcReq = r };
            var _qryRes = await _mediator.Send(_qry);

            res.Data = new DocumentFileListResDto();
            // Only the Items of the query result are copied into the response.
            _qryRes.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DocumentFileResponse>(item));
            });
        }
        catch (Exception ex)
        {
            var _exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(GetAll)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                // Status and Title come from the extracted details, so a ValidationException
                // thrown above yields 400 with its message.
                res.Status = _exceptionDetails.StatusCode;
                res.Title = _exceptionDetails.Title;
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

    public async override Task<DocumentFilePageResDtoMessage> GetPage(Com.CommonGetPageReqDto r, ServerCallContext context)
    {
        DocumentFilePageResDtoMessage res = new DocumentFilePageResDtoMessage { Status = CommonConstants.StatusCode_200 };
        try
        {
            string docCode = string.Empty;

            // The docCode requirement and recordId parsing are the same as in GetAll, so both
            // calls accept and reject the same filters.
            if (r.Filters.TryGetValue("docCode", out var _docCodeValue))
            {
                docCode = _docCodeValue.Value;
            }

            if (string.IsNullOrEmpty(docCode))
            {
                throw new ValidationException($"docCode must be given in filters!", CommonConstants.StatusCode_400);
            }

            Guid? recordId = null;
            if (r.Filters.TryGetValue("recordId", out var _id) && Guid.TryParse(_id.Value, out var _recordId))
            {
                recordId = _recordId;
            }

            var _qry = new GetPageDocumentFiles(docCode, recordId, r.Search) { grpcReq = r };
            var _qryRes = await _mediator.Send(_qry);
            // PageInfo is taken as is from the query result, so paging figures come from the
            // handler, not from counting Items here.
            res.Data = new DocumentFilePageResDto { PageInfo = _qryRes.PageInfo };
            _qryRes?.Items.ForEach(item =>
            {
                res.Data.Items.Add(_mapper.Map<DocumentFileResponse>(item));
            });
        }
        catch (Exception ex)
        {
            // Failure handling is the same as in the other calls of this class apart from the
            // Action name.
            var _exceptionDetails = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}"
            , context.RequestHeaders.GetValue("CorrelationId")
            , GetType().Name
            , nameof(GetPage)
            , context.RequestHeaders.GetValue(nameof(GlobalSetting.TenantId))?.ToString()
            , _exceptionDetails, ex.StackTrace);

            if (_exceptionDetails != null)
            {
                res.Status = _exceptionDetails.StatusCode;
                res.Title = _exceptionDetails.Title;
                if (_exceptionDetails.Errors is not null)
                {
                    // Joined messages per key keep one map entry per field, e.g. two messages for
                    // DocCode become one comma-separated value.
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
                // Without extracted details the reply carries 500 and the exception message under
                // the key "ex".
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }
}
