namespace CustomSharedLib.DocumentLogInfo.Models;

using System.ComponentModel.DataAnnotations.Schema;

[Table("tblDocumentLogs")]
public record DocumentLogs : Aggregate<Guid>
{
    [Required] public int DocumentId { get; set; }

    [Required]
    [MaxLength(100)]
    public string DocCode { get; set; }

    [Required] public Guid RecordId { get; set; }

    [MaxLength(250)]
    public string? RecordFlag { get; set; }

    /// <summary>
    /// Entity Framework stores enums as their numbers by default, so renumbering members changes
    /// what stored rows mean.
    /// </summary>
    public EnumDocumentLogType LogType { get; set; }

    [MaxLength(255)]
    public string? PrevStatus { get; set; }

    [MaxLength(255)]
    public string? NewStatus { get; set; }

    [MaxLength(255)]
    public string? LogDescription { get; set; }

    [MaxLength(255)]
    public string? Notes { get; set; }

    // Parent-child relationship: DocumentLog is the parent
    public ICollection<DocumentLogLines> DocumentLogLines { get; set; }
    public ICollection<DocumentLogDetails> DocumentLogDetails { get; set; }
    public ICollection<DocumentLogDetailsJson> DocumentLogDetailsJson { get; set; }

    /// <summary>
    /// Child collections start empty, never null. Records compare by value, and saving sets their
    /// audit values, so the sets track children by reference.
    /// </summary>
    public DocumentLogs()
    {
        DocumentLogDetails = new HashSet<DocumentLogDetails>(ReferenceEqualityComparer.Instance);
        DocumentLogLines = new HashSet<DocumentLogLines>(ReferenceEqualityComparer.Instance);
        DocumentLogDetailsJson = new HashSet<DocumentLogDetailsJson>(ReferenceEqualityComparer.Instance);
    }
}
