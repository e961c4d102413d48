/*
 * Database entity for table tblWarningIgnores holding an optional transaction id, model name and
 * value, capped at 500, 100 and 1000 characters respectively.
 */
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace CustomSharedLib.WarningIgnoreInfo.Models
{
    [Table("tblWarningIgnores")]
    [DocCode("WarningIgnores")]
    [DocDescription("WarningIgnores")]
    public record WarningIgnores : Aggregate<Guid>
    {
		[MaxLength(500)]
		public string? TransactionId { get; set; }

		[MaxLength(100)]
		public string? ModelName { get; set; }

		[MaxLength(1000)]
		public string? TheValue { get; set; }
    }
}
