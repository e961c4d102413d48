namespace CustomSharedLib.DocumentsFlowStepInfo.Models;

/// <summary>
/// Each row links a source document to a target document. IsNextStep and IsEnabled default to true
/// and IsRequired to false, so a new step is active and optional unless set otherwise.
/// </summary>
[Table("tblDocumentsFlowSteps")]
[DocCode("DocumentsFlowSteps")]
public record DocumentsFlowSteps : Aggregate<Guid>
{
    [Required]
    public  int SourceDocumentId { get; set; }
    [Required]
    [MaxLength(30)]
    public  string TargetModule { get; set; }
    [Required]
    [MaxLength(30)]
    public  string TargetDocCode { get; set; }
    [Required]
    [MaxLength(255)]
    public  string TargetDocumentId { get; set; }
    [MaxLength(100)]
    public  string TargetDocDescription { get; set; }
    [MaxLength(100)]
    public  string TargetDocDescription_ar { get; set; }
    /// <summary>
    /// Defines whether this step is part of the next steps for the selected document
    /// </summary>
  public  bool IsNextStep { get; set; } = true;
    /// <summary>
    /// when selected the target document should contain a record with the source document
    /// </summary>
    public  bool? IsRequired { get; set; } = false;
    /// <summary>
    ///  when unselected will ignore the whole step
    /// </summary>
    public  bool IsEnabled { get; set; } = true;
    [MaxLength(255)]
    public  string Notes { get; set; }
}
