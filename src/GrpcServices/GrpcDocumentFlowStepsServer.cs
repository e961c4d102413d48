/*
 * Serves a gRPC query that takes a document code and returns the current document id plus the
 * documents before and after it in the flow. It sends a MediatR query and copies the result field
 * by field into the protobuf reply. Exceptions raised inside the method are caught, logged as
 * warnings with the CorrelationId and TenantId headers, and reported in the reply's Status, Title
 * and Errors.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DocumentsFlowStepInfo.Features;
using CustomSharedLib.DocumentsFlowStepInfo.GettingDocumentFlowStepsByDocCode.V1;
using Grpc.Core;
using MapsterMapper;
using MediatR;
using Newtonsoft.Json;

namespace CustomSharedLib.GrpcServices;

public class GrpcDocumentFlowStepsServer : App.Grpc.Protobuf.CustomSharedLib.v1.DocumentFlowStep.DocumentFlowStepBase
{
    private readonly ILogger<GrpcDocumentFlowStepsServer> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMediator _mediator;
    private readonly IMapper _mapper;

    public GrpcDocumentFlowStepsServer(ILogger<GrpcDocumentFlowStepsServer> logger, IMediator mediator, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _mediator = mediator;
        _mapper = mapper;
    }


    /// <summary>
    /// DocCode is passed to the handler without any check, so an empty value goes through as-is.
    /// </summary>
    public override async Task<GetDocumentFlowStepsByDocCodeListResDtoMessage> GetByDocCode(GetDocumentFlowStepsByDocCodeRequest r, ServerCallContext context)
    {
        var res = new GetDocumentFlowStepsByDocCodeListResDtoMessage { Status = StatusCodes.Status200OK };
        try
        {
            var feature = new GetDocumentFlowStepsByDocCode(r.DocCode);
            var resp = await _mediator.Send(feature);

            // A null result leaves Data unset while Status stays 200. A reply with Status 200 and
            // no Data therefore means the handler returned nothing.
            if (resp != null)
            {
                res.Data = new GetDocumentFlowStepsByDocCodeListResponse
                {
                    CurrentDocumentId = resp.CurrentDocumentId
                };

                // Steps are copied by hand rather than mapped, and DocDescription_ar on the
                // handler item lands in DocDescriptionAr. A new field on either side must be added
                // here and in the PrevSteps loop below.
                resp.NextSteps.ForEach(step =>
                {
                    res.Data.NextSteps.Add(new GetDocumentFlowStepsByDocCodeResponse
                    {
                        Module = step.Module,
                        DocCode = step.DocCode,
                        DocumentId = step.DocumentId,
                        DocDescription = step.DocDescription,
                        DocDescriptionAr = step.DocDescription_ar
                    });
                });

                resp.PrevSteps.ForEach(step =>
                {
                    res.Data.PrevSteps.Add(new GetDocumentFlowStepsByDocCodeResponse
                    {
                        Module = step.Module,
                        DocCode = step.DocCode,
                        DocumentId = step.DocumentId,
                        DocDescription = step.DocDescription,
                        DocDescriptionAr = step.DocDescription_ar
                    });
                });
            }
        }
        catch (Exception ex)
        {
            var exDetails = ex.GetExceptionDetails();
            // The service name comes from GetType().Name, so a subclass would log under its own
            // name.
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}", context.RequestHeaders.GetValue("CorrelationId"), GetType().Name, nameof(GetByDocCode), context.RequestHeaders.GetValue("TenantId")?.ToString(), exDetails, ex.StackTrace);

            if (exDetails != null)
            {
                res.Status = exDetails.StatusCode;
                res.Title = exDetails.Title;
                if (exDetails.Errors is not null)
                {
                    // Each error key keeps its messages joined with ", ". For example, ["a","b"]
                    // becomes "a, b".
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(exDetails.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                    res.Errors.Add(exDetails.Title, exDetails.Detail);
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
