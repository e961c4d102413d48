/*
 * Entity for tblDocumentsSentHistory that records one send of a document record, with its type,
 * receiver and notes.
 */
namespace CustomSharedLib.DocumentsSentInfo.Models;

[Table("tblDocumentsSentHistory")]
[DocCode("DocumentsSentHistory")]
public record DocumentsSentHistory : Aggregate<Guid>
{
    [Required]
    public int DocumentId { get; set; }
    [Required]
    [MaxLength(100)]
    public string DocCode { get; set; }
    [Required]
    public Guid RecordId { get; set; }
    [MaxLength(20)]
    public string SentType
    {
        get => SentType_int.ToString();
        private set
        {
            // Enum.Parse throws on text that is neither a SentType name nor a number.
            SentType_int = Enum.Parse<SentType>(value);
        }
    }
 
    /// <summary>
    /// Only the string form above is stored, and this enum is its in-memory value.
    /// </summary>
    [NotMapped]
    public SentType SentType_int { get; set; }
    [MaxLength(255)]
    public string Receiver { get; set; }
    [MaxLength(255)]
    public string Notes { get; set; }
}

