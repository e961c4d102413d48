/*
 * Entity row for table tblDocumentLogLineDetails recording one property's previous and new value
 * for a single line of a document log, keyed by both ids.
 */
namespace CustomSharedLib.DocumentLogInfo.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("tblDocumentLogLineDetails")]
    public record DocumentLogLineDetails() : BuildingBlocks.Core.Model.Aggregate<System.Guid>
    {
        public Guid DocumentLogId { get; set; }  
        public  Guid DocumentLogLineId { get; set; }
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string? PropertyName { get; set; }
        public string? PrevValue { get; set; }
        public string? NewValue { get; set; }
    }
}
