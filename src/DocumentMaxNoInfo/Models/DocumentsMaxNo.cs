/*
 * Entity for tblDocumentsMaxNos that keeps the highest number issued per document code, series and
 * year.
 */
namespace CustomSharedLib.DocumentMaxNoInfo.Models;

[Table("tblDocumentsMaxNos")]
[Index("DocCode", "Series", "TheYear", IsUnique = true)]
public record DocumentsMaxNo : Aggregate<Guid>
{
    [Required]
    [MaxLength(100)]
    public string DocCode { get; set; }

    [MaxLength(100)]
    public string Series { get; set; }
    public  int DocumentId { get; set; }
    public  long MaxNo { get; set; }
    /// <summary>
    /// Nullable, so a row may have no year, yet it is still part of the unique index key.
    /// </summary>
    public  int? TheYear { get; set; }
}
