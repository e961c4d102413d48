namespace CustomSharedLib.DocumentLogInfo.Models;

using System.ComponentModel.DataAnnotations.Schema;

[Table("tblDocumentLogLines")]
public record DocumentLogLines : Aggregate<Guid>
{
    /// <summary>
    /// Links each line to its parent DocumentLogs entry.
    /// </summary>
    public Guid DocumentLogId { get; set; }

    public string? DocumentLineId { get; set; }

    [MaxLength(255)] public string? LogDescription { get; set; }

    public ICollection<DocumentLogLineDetails> DocumentLogLineDetails { get; set; }
    public ICollection<DocumentLogLineDetailsJson> DocumentLogLineDetailsJson { get; set; }

    public DocumentLogLines()
    {
        // Both collections start empty rather than null, so children can be added straight away;
        // they track children by reference, as their record values change when saved.
        DocumentLogLineDetails = new HashSet<DocumentLogLineDetails>(ReferenceEqualityComparer.Instance);
        DocumentLogLineDetailsJson = new HashSet<DocumentLogLineDetailsJson>(ReferenceEqualityComparer.Instance);
    }
}
