/*
 * Entity row for one selectable option of a dynamic field, stored in tblDynamicFieldOptions and
 * tied to its parent field through DynamicFieldId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using BuildingBlocks.Exceptions;

namespace CustomSharedLib.DynamicFieldInfo.Models;

/// <summary>
/// The unique index lets each OptionKey appear only once within a given field, so saving a second
/// row with the same field and key fails.
/// </summary>
[Table("tblDynamicFieldOptions")]
[DocCode("DynamicFieldOptions")]
[DocDescription("DynamicFieldOptions")]
[Index( nameof( DynamicFieldId ), nameof( OptionKey ), IsUnique = true )]
public record DynamicFieldOptions : Aggregate<Guid>
{

	public Guid DynamicFieldId { get; set; }
	[MaxLength( 50 )]
	public string OptionKey { get; set; }
	[MaxLength( 50 )]
	public string OptionValue { get; set; }
	[MaxLength( 255 )]
	public string? Notes { get; set; }
	/// <summary>
	/// New options start enabled unless the caller turns them off.
	/// </summary>
	public bool IsEnabled { get; set; } = true;
}
