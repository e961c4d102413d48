/*
 * Defines a dynamic field attached to a document, which owns its option rows and its per-record
 * value rows, and can check its own string lengths before saving.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using BuildingBlocks.Exceptions;
using System.Reflection;
using CustomSharedLib.Enums;

namespace CustomSharedLib.DynamicFieldInfo.Models;

/// <summary>
/// Labels must be unique within a document, and sort numbers must be unique within each document
/// and category pair.
/// </summary>
[Table("tblDynamicFields")]
[DocCode("DynamicFields")]
[DocDescription("DynamicFields")]
[Index( nameof( DocumentId ), nameof( FieldLabel ), IsUnique = true )]
[Index( nameof( SortNo ), nameof( DocumentId ), nameof( DynamicFieldCategoryId ), IsUnique = true )]
public record DynamicFields : Aggregate<Guid>
{
	public Guid DynamicFieldCategoryId { get; set; }
	public int DocumentId { get; set; }
	public int SortNo { get; set; }
	[MaxLength( 50 )]
	public string FieldLabel { get; set; }
	[MaxLength( 50 )]
	public string Datatype { get; set; } = EnumDataTypes.Text.ToString();
	public bool IsRequired { get; set; }
	[MaxLength( 255 )]
	public string? MinValue { get; set; }
	[MaxLength( 255 )]
	public string? MaxValue { get; set; }
	[MaxLength( 255 )]
	public string? DefaultValue { get; set; }
	[MaxLength( 100 )]
	public string? FieldHint { get; set; }
	[MaxLength( 255 )]
	public string? Notes { get; set; }
	public bool IsEnabled { get; set; } = true;
	public bool OptionsFromLookup { get; set; }
	[MaxLength( 255 )]
	public string? LookupSource { get; set; }
	public ICollection<DynamicFieldOptions> Options { get; set; }
	public ICollection<DynamicFieldValues> DynamicFieldValues { get; set; }
	/// <summary>
	/// Both collections start as empty sets, so new instances never carry null navigation
	/// collections.
	/// </summary>
	public DynamicFields()
	{
		Options = new HashSet<DynamicFieldOptions>();
		DynamicFieldValues = new HashSet<DynamicFieldValues>();
	}
	/// <summary>
	/// Reflects over the public properties of the runtime type and checks each one marked
	/// MaxLength. For example, a 51-character FieldLabel throws "Property FieldLabel exceeds
	/// maximum length of 50" with status 400.
	/// </summary>
	public void Validate()
	{
		PropertyInfo[] 
			properties = GetType().GetProperties();
		foreach( var property in properties )
		{
			var 
				maxLengthAttribute = property.GetCustomAttribute<MaxLengthAttribute>();
			if( maxLengthAttribute != null )
			{
				// Null values and properties without the attribute are skipped, and the first
				// value that is too long stops the check.
				var 
					value = property.GetValue( this )?.ToString();
				if( value != null && value.Length > maxLengthAttribute.Length )
				{
					throw new BuildingBlocks.Exceptions.ValidationException( $"Property {property.Name} exceeds maximum length of {maxLengthAttribute.Length}", StatusCodes.Status400BadRequest, null );
				}
			}
		}
	}
}
