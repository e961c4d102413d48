using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentsFlowStepInfo.Features;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentsFlowStepInfo.GettingDocumentFlowStepsByDocCode.V1;
/// <summary>
/// Builds the workflow around one record. Earlier steps go in PrevSteps and later ones in
/// NextSteps, each with the description taken from the matching method record.
/// </summary>
public class GetDocumentFlowStepsByDocCodeHandler
    : IQueryHandler<GetDocumentFlowStepsByDocCode, DocumentFlowStepslistResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetDocumentFlowStepsByDocCodeHandler> _logger;

    public GetDocumentFlowStepsByDocCodeHandler(
        IDbContext context, ILogger<GetDocumentFlowStepsByDocCodeHandler> logger, IMapper mapper
    )
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    #region methods

    public async Task<DocumentFlowStepslistResult> Handle(
        GetDocumentFlowStepsByDocCode request, CancellationToken cancellationToken
    )
    {
        Documents? lastDocument = null;
        var prevStep = new List<DocumentFlowStepsResult>();
        var afterStep = new List<DocumentFlowStepsResult>();

        var flowSteps = await _context
            .Set<DocumentFlowSteps>()
            .Where(f => f.DocCode == request.DocCode)
            .ToListAsync(cancellationToken);

        // A DocumentId of zero means there is no record yet, so only the first step of the flow is
        // returned, as the single entry in PrevSteps.
        if (request.DocumentId == 0)
        {
            // Exactly one step without a PrevDocCode must exist. If there are none or several, the
            // starting step is ambiguous and the request fails.
            if (flowSteps.Count(f => f.PrevDocCode == null) != 1)
            {
                throw new Exception($"You Cant Find Fist Document With DocCode '{request.DocCode}'");
            }

            var firstDocument = flowSteps.First(d => d.PrevDocCode == null);

            var Methods = await _context
                .Set<DocumentsMethodInfo>()
                .Where(m => m.DocCode == firstDocument.Code)
                .ToListAsync(cancellationToken);

            // The newest method record supplies the descriptions, using LastUpdatedOn or, failing
            // that, CreatedOn. With no record both stay empty and the final filter drops this
            // entry.
            lastDocument = Methods.MaxBy(d => d.LastUpdatedOn ?? d.CreatedOn);


            prevStep.Add(
                _mapper.Map<DocumentFlowStepsResult>(
                    new
                    {
                        firstDocument.Id,
                        firstDocument.Module,
                        firstDocument.PrevDocCode,
                        request.DocumentId,
                        DocDescription = lastDocument is null
                            ? string.Empty
                            : lastDocument.DocDescription,
                        DocDescription_ar = lastDocument is null
                            ? string.Empty
                            : lastDocument.DocDescription_ar
                    }
                )
            );
        }
        else
        {
            DocumentFlowSteps? currentDocument = null;
            var methods = await _context.Set<DocumentsMethodInfo>()
                .Where(d => d.DocCode == request.DocCode)
                .ToListAsync();

            lastDocument = methods.FirstOrDefault(m => m.RecordId == request.DocumentId);

            if (lastDocument is not null)
            {
                currentDocument = flowSteps.FirstOrDefault(f => f.DocCode == lastDocument.DocCode);
            }

            // With no matching record, the backward walk starts from the step that has no
            // PrevDocCode.
            var prevDocCode = lastDocument?.PrevDocCode ?? flowSteps.FirstOrDefault(d => d.PrevDocCode is null)?.Code;
            var nextDocCode = lastDocument?.NextDocCode ?? flowSteps.FirstOrDefault(d => d.Code == prevDocCode)?.Code;

            if (currentDocument is not null)
            {
                prevStep.Add(
                    _mapper.Map<DocumentFlowStepsResult>(
                        new
                        {
                            currentDocument.Id,
                            currentDocument.Module,
                            prevDocCode,
                            request.DocumentId,
                            DocDescription = lastDocument.DocDescription,
                            DocDescription_ar = lastDocument.DocDescription_ar
                        }
                    )
                );

                flowSteps = flowSteps.Where(f => f.DocCode != currentDocument.DocCode).ToList();
                // Walks backwards one step per pass and stops once prevDocCode is no longer among
                // the remaining steps.
                while (flowSteps.Any())
                {
                    if (prevDocCode is not null &&
                        flowSteps.Any(f => f.Code == prevDocCode))
                    {
                        // The earlier record is the one whose NextDocCode points at the current
                        // record's DocCode. If none is found, the step is still added with null
                        // descriptions, and the final filter removes it.
                        var prevDocumentMethod = await _context.Set<DocumentsMethodInfo>()
                            .FirstOrDefaultAsync(d => d.DocCode == prevDocCode && d.NextDocCode == lastDocument.DocCode);

                        var prevDoc = flowSteps.First(f => f.Code == prevDocCode);
                        prevStep.Add(
                            _mapper.Map<DocumentFlowStepsResult>(
                                new
                                {
                                    prevDoc.Id,
                                    prevDoc.Module,
                                    prevDocCode,
                                    RecordId = prevDocumentMethod?.RecordId,
                                    DocDescription = prevDocumentMethod?.DocDescription,
                                    DocDescription_ar = prevDocumentMethod?.DocDescription_ar
                                }
                            )
                        );

                        // The found record becomes the anchor for the next backward step.
                        lastDocument = prevDocumentMethod;

                        flowSteps = flowSteps.Where(f => f.DocCode != prevDocCode).ToList();
                    }
                    else
                    {
                        break;
                    }
                }
            }

            while (flowSteps.Any())
            {
                if (nextDocCode is not null &&
                    flowSteps.Any(f => f.Code == nextDocCode))
                {
                    List<DocumentsMethodInfo> methodsAfter = await _context.Set<DocumentsMethodInfo>()
                        .Where(d => d.DocCode == nextDocCode && d.PrevDocCode == lastDocument.DocCode)
                        .ToListAsync();

                    // Several records can link forward from the same one, and the most recently
                    // changed one wins.
                    var method = methodsAfter.MaxBy(m => m.LastUpdatedOn ?? m.CreatedOn);

                    var next = flowSteps.First(f => f.Code == nextDocCode);
                    afterStep.Add(
                        _mapper.Map<DocumentFlowStepsResult>(
                            new
                            {
                                next.Id,
                                next.Module,
                                nextDocCode,
                                RecordId = method?.RecordId ?? 0,
                                DocDescription = method?.DocDescription ?? string.Empty,
                                DocDescription_ar = method?.DocDescription_ar ?? string.Empty
                            }
                        )
                    );

                    // A real record continues the chain through its own NextDocCode. Otherwise the
                    // next code comes from the step definitions.
                    if (method?.RecordId > 0)
                    {
                        lastDocument = method;
                        nextDocCode = lastDocument.NextDocCode;
                    }
                    else
                    {
                        nextDocCode = flowSteps.Where(
                            d => d.PrevDocCode == nextDocCode &&
                                 d.DocCode != lastDocument.DocCode
                        ).Select(f => f.DocCode).FirstOrDefault();
                    }

                    flowSteps = flowSteps.Where(f => f.DocCode != next.DocCode).ToList();
                }
                else
                {
                    break;
                }
            }
        }


        // Earlier steps with no description in either language are dropped. Later steps are kept
        // even when empty, with RecordId 0.
        DocumentFlowStepslistResult response = new DocumentFlowStepslistResult()
        {
            PrevSteps = prevStep.Where(f => !String.IsNullOrEmpty(f.DocDescription) ||
                                            !String.IsNullOrWhiteSpace(f.DocDescription_ar)).ToList(),
            NextSteps = afterStep,
            CurrentDocumentId = request.DocumentId
        };
        return response;
    }

    #endregion
}
