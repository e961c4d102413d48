/*
 * Entity row holding the value that one record has for one dynamic field, stored in
 * tblDynamicFieldValues.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Enums;

namespace CustomSharedLib.DynamicFieldInfo.Models;

/// <summary>
/// The unique index on field and record allows at most one value row for each field on each record.
/// </summary>
[Table("tblDynamicFieldValues")]
[DocCode("DynamicFieldValues")]
[DocDescription("DynamicFieldValues")]
[Index( nameof( DynamicFieldId ), nameof( RecordId ), IsUnique = true )]
public record DynamicFieldValues : Aggregate<Guid>
{
	public Guid DynamicFieldId { get; set; }
	public Guid RecordId { get; set; }
	/// <summary>
	/// Every value is kept as nullable text of up to 255 characters.
	/// </summary>
	[MaxLength( 255 )]
	public string? TheValue { get; set; }
}
