/*
 * Entity row for table tblDocumentLogDetailsJson storing one JSON string against a document log
 * via DocumentLogId.
 */
namespace CustomSharedLib.DocumentLogInfo.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("tblDocumentLogDetailsJson")]
    public record DocumentLogDetailsJson() : BuildingBlocks.Core.Model.Aggregate<System.Guid>
    {
        public Guid DocumentLogId { get; set; } 
        public string? JsonValue { get; set; }
       }
}
