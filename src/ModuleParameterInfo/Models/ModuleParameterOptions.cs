using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BuildingBlocks.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.ModuleParameterInfo.Models;

/// <summary>
/// Each Key may occur only once per setting. Saving a second "A" for the same ModuleParameterId is
/// rejected by the database.
/// </summary>
[Table("tblModuleParameterOptions")]
[Index(nameof(ModuleParameterId), nameof(Key), IsUnique = true)]
// IMPORTANT: Migration history can become corrupted if you manaully try to add a unique index to a column that already has duplicate entries 
public record ModuleParameterOptions : Aggregate<Guid>
{
    /// <summary>
    /// This is the foreign key to the owning setting, and deleting that setting cascades to this
    /// row.
    /// </summary>
    public Guid ModuleParameterId { get; set; }
    [MaxLength(100)] public string Key { get; set; } = null!;  // e.g. "A"
    [MaxLength(1000)] public int SortNo { get; set; } 
    public string Value { get; set; } = null!; // e.g. "Option A"
}
