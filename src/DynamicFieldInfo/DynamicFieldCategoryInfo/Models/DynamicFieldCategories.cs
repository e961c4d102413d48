/*
 * Maps dynamic field categories to tblDynamicFieldCategories on a Guid-keyed aggregate. Category
 * names must be unique across the table, and SortNo must be unique within each DocumentId, so two
 * categories of one document cannot share a position.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BuildingBlocks.Core.Model;
using CustomSharedLib.Configurations;
using CustomSharedLib.DynamicFieldInfo.Models;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;

[Table("tblDynamicFieldCategories")]
[Index(nameof(CategoryName), IsUnique = true)]
[Index(nameof(SortNo), new[] { "DocumentId" }, IsUnique = true)]
[DocCode("DynamicFieldCategories")]
[DocDescription("DynamicFieldCategories")]
public record DynamicFieldCategories : Aggregate<Guid>
{
    [MaxLength(50)] public string CategoryName { get; set; } = null!;
    public int DocumentId { get; set; }
    public bool IsEnabled { get; set; }
    public int SortNo { get; set; }
    public ICollection<DynamicFields> DynamicFields { get; set; }

    public DynamicFieldCategories()
    {
        // Starting with an empty set keeps DynamicFields non-null on every new instance.
        DynamicFields = new HashSet<DynamicFields>();
    }
};
