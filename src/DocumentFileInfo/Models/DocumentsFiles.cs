/*
 * Defines the EF Core entity stored in tblDocumentsFiles for a file attached to one record of a
 * document type. It holds the file name, URL, optional type, size, notes and MD5 hash.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.DocumentFileInfo.Models
{
    /// <summary>
    ///     Specifies the attached files of all documents
    /// </summary>
    [Table("tblDocumentsFiles")]
    [DocCode("DocumentsFiles")]
    [DocDescription("contains all attached files of all documents")]
    [Index(nameof(DocumentId), nameof(RecordId), nameof(MD5), IsUnique = true)]
    public record DocumentsFiles : Aggregate<Guid>
    {
        [Required] public int DocumentId { get; set; }

        [Required] [MaxLength(100)] public required string DocCode { get; set; }

        [Required] public Guid RecordId { get; set; }

        [Required] [MaxLength(400)] public required string FileName { get; set; }

        public required string FileUrl { get; set; }

        [MaxLength(400)] public string? FileType { get; set; }

        public long? FileSizeKB { get; set; }

        public string? Notes { get; set; }

        /// <summary>
        /// The unique index on DocumentId, RecordId and MD5 stops the same hash from being stored
        /// twice for one record of one document.
        /// </summary>
        public string? MD5 { get; set; }
    }
}
