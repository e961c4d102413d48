/*
 * Describes a comment row in tblDocumentsComments, derived from Aggregate<Guid>, linking its text
 * to a DocumentId, DocCode and RecordId.
 */
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CustomSharedLib.DocumentsCommentInfo.Models
{
    [Table("tblDocumentsComments")]
    [DocCode("DocumentsComments")]
    [DocDescription("contains all comments of all documents")]
    public record DocumentsComments : Aggregate<Guid>
    {
        [Required]
        public int DocumentId { get; set; } = default!;
        /// <summary>
        /// Under Required, validation rejects null and empty strings even though the type is
        /// nullable; MaxLength caps it at 100 characters.
        /// </summary>
        [Required, MaxLength(100)]
        public string? DocCode { get; set; } = default!;
        [Required]
        public Guid RecordId { get; set; } = default!;

        [Required, MaxLength(1000)]
        public string? Comment { get; set; } = default!;
        [MaxLength(255)]
        public string? Notes { get; set; } = default!;
    }
}
