/*
 * Entity stored in tblDocumentsPrintsHistory that tracks prints of one record of a document: a
 * print count, notes and the time of the latest print.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;

namespace CustomSharedLib.DocumentPrintInfo.Models;

[Table("tblDocumentsPrintsHistory")]
[DocCode("DPH")]
public record DocumentsPrints : Aggregate<Guid>
{
    [Required]
    public int DocumentId { get; set; }

    [Required, MaxLength(100)]
    public string DocCode { get; set; }

    [Required]
    public Guid RecordId { get; set; }
    /// <summary>
    /// Starts at 1, so a newly created row already counts its first print.
    /// </summary>
    public int PrintsCount { get; set; } = 1;

    [MaxLength(255)]
    public string Notes { get; set; }

    public DateTime? LastPrint { get; set; }
}
