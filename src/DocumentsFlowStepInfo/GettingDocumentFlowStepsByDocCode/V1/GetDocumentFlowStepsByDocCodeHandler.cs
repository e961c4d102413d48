/*
 * Resolves a doc code to its Documents row, loads that document's enabled flow steps in one query,
 * and splits them in memory into previous and next lists. An unknown code ends the request with
 * NotFoundException before any step query runs. Null target fields become empty strings in the
 * results.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentsFlowStepInfo.Features;
using CustomSharedLib.DocumentsFlowStepInfo.Models;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentsFlowStepInfo.GettingDocumentFlowStepsByDocCode.V1;
/// <summary>
/// Lists the flow steps of one document code from tblDocumentsFlowSteps: previous steps in
/// PrevSteps and next steps in NextSteps.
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
        // Takes the first row with a matching DocCode. If there is none, the throw ends Handle, so
        // the later code can use document.Id without a null check.
        var document = await _context.Set<Documents>()
            .FirstOrDefaultAsync(d => d.DocCode == request.docCode, cancellationToken)
            ?? throw new NotFoundException($"Document '{request.docCode}' not found");

        // The enabled steps whose source is this document; IsNextStep tells the next steps from
        // the previous ones.
        var steps = await _context.Set<DocumentsFlowSteps>()
            .Where(f => f.SourceDocumentId == document.Id && f.IsEnabled)
            .ToListAsync(cancellationToken);

        // Filters the list that is already loaded, so calling it twice adds no database trip. For
        // example, with three loaded rows of which two have IsNextStep true, Steps(true) returns
        // two items and Steps(false) returns one.
        List<DocumentFlowStepsResult> Steps(bool isNext) => steps.Where(f => f.IsNextStep == isNext)
            .Select(f => new DocumentFlowStepsResult
            {
                Id = f.Id,
                Module = f.TargetModule ?? string.Empty,
                DocCode = f.TargetDocCode ?? string.Empty,
                DocumentId = f.TargetDocumentId ?? string.Empty,
                DocDescription = f.TargetDocDescription ?? string.Empty,
                DocDescription_ar = f.TargetDocDescription_ar ?? string.Empty
            }).ToList();

        // When no steps exist in one direction, that side gets an empty list rather than null.
        return new DocumentFlowStepslistResult
        {
            CurrentDocumentId = document.Id,
            PrevSteps = Steps(false),
            NextSteps = Steps(true)
        };
    }

    #endregion
}
