/*
 * Defines the EF Core entity that groups module parameters into named categories, with a unique
 * index so each CategoryName appears only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BuildingBlocks.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.ModuleParameterInfo.Models;

/// <summary>
/// to categories modules parameters
/// </summary>
[Table("tblParameterCategories")]
[Index(nameof(CategoryName), IsUnique = true)]
public record ParameterCategories : Aggregate<Guid>
{
    public ParameterCategories()
    {
        // An empty set keeps the navigation non-null on new instances.
        this.ModuleParameters = new HashSet<ModuleParameters>();
    }

    [MaxLength(100)]
    public string CategoryName { get; set; }

    public int SortNo { get; set; } = 1;

    /// <summary>
    /// Unlike ModuleParameters.IsEnabled, this defaults to false when not set.
    /// </summary>
    public bool IsEnabled { get; set; }

    [MaxLength(255)]
    public string? Notes { get; set; }

    public ICollection<ModuleParameters> ModuleParameters { get; set; }
}
