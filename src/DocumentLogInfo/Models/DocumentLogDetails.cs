/*
 * Entity row for table tblDocumentLogDetails holding one property's previous and new value, linked
 * to its document log by DocumentLogId.
 */
namespace CustomSharedLib.DocumentLogInfo.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("tblDocumentLogDetails")]
    public record DocumentLogDetails() : BuildingBlocks.Core.Model.Aggregate<System.Guid>
    {
        public Guid DocumentLogId { get; set; } 
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string? PropertyName { get; set; }
        public string? PrevValue { get; set; }
        public string? NewValue { get; set; }
     }
}
