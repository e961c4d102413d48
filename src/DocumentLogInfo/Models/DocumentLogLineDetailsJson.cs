/*
 * Entity row for table tblDocumentLogLineDetailsJson storing one JSON string for a single document
 * log line, keyed by log and line ids.
 */
namespace CustomSharedLib.DocumentLogInfo.Models
{
    [System.ComponentModel.DataAnnotations.Schema.Table("tblDocumentLogLineDetailsJson")]
    public record DocumentLogLineDetailsJson() : BuildingBlocks.Core.Model.Aggregate<System.Guid>
    {
        public Guid DocumentLogId { get; set; }
        public Guid DocumentLogLineId { get; set; }
        public string? JsonValue { get; set; }
    }
}
