namespace CustomSharedLib.DocumentsFlowStepInfo.Features;

/// <summary>
/// Result of the flow-step query. CurrentDocumentId is the Id of the doc code's Documents row.
/// </summary>
public record DocumentFlowStepslistResult
{
    public int CurrentDocumentId { get; set; }
    public List<DocumentFlowStepsResult> PrevSteps { get; set; }
    public List<DocumentFlowStepsResult> NextSteps { get; set; }
}

public record DocumentFlowStepsResult
{
    public Guid Id { get; set; }
    public string Module { get; set; }
    public string DocCode { get; set; }
    public string DocumentId { get; set; }
    public string DocDescription { get; set; }
    public string DocDescription_ar { get; set; }
}
