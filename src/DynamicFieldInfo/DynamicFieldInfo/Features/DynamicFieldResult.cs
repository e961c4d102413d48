/*
 * Holds a dynamic field's definition without any stored value: its category and position, label,
 * datatype name, required flag, string bounds and default, and an optional list of key/value
 * options.
 */
using CustomSharedLib.Enums;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;

/// <summary>
/// Dynamic field — definition only, no value.
/// </summary>
public record DynamicFieldResult
{
    public Guid Id { get; set; }
    public Guid DynamicFieldCategoryId { get; set; }
    public int CategorySortNo { get; set; }
    public int DocumentId { get; set; }
    public int SortNo { get; set; }
    public string? FieldLabel { get; set; }
    /// <summary>
    /// The enum member's name is stored as text, so an unset datatype reads as Text.
    /// </summary>
    public string? Datatype { get; set; } = EnumDataTypes.Text.ToString();
    public bool IsRequired { get; set; } = false;
    public string? MinValue { get; set; }
    public string? MaxValue { get; set; }
    public string? DefaultValue { get; set; }
    public string? FieldHint { get; set; }
    public string? Notes { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Left null unless assigned, so callers cannot count on an empty list.
    /// </summary>
    public List<DynamicFieldOptionResult>? Options { get; set; }
}
