/*
 * Entity for tblDocumentsStateHistory that logs a state reached by one record of a document.
 */
namespace CustomSharedLib.DocumentsStateHistoryInfo.Models;
[Table("tblDocumentsStateHistory")]
[DocCode("DocumentsStateHistory")]
[DocDescription("contains state history of all documents")]
public record DocumentsStateHistory : Aggregate<Guid>
{
    [Required]
    public int DocumentId { get; set; }
    [Required]
    [MaxLength(100)]
    public string DocCode { get; set; }
    [Required]
    public Guid RecordId { get; set; }
    /// <summary>
    /// The required modifier makes object initializers set StateId, apart from the database
    /// constraint.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public required string StateId { get; set; }
    [MaxLength(255)]
    public string Notes { get; set; }
}
