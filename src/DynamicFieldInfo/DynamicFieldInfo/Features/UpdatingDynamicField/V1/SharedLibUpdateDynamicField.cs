using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;

/// <summary>
/// Partial update: apart from Id, every member is nullable, so unset differs from supplied.
/// </summary>
public record SharedLibUpdateDynamicField
{
    public Guid Id { get; set; }

    /// <summary>
    /// Category this field belongs to. Nullable, so it may be left unset.
    /// </summary>
    public Guid? DynamicFieldCategoryId { get; set; }

    /// <summary>
    /// Position within the category. Nullable, so it may be left unset.
    /// </summary>
    public int? SortNo { get; set; }

    public string? FieldLabel { get; set; }
    public string? Datatype { get; set; }
    public bool? IsRequired { get; set; }
    public string? MinValue { get; set; }
    public string? MaxValue { get; set; }
    public string? DefaultValue { get; set; }
    public string? FieldHint { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Nullable flags keep false distinct from not sent.
    /// </summary>
    public bool? IsEnabled { get; set; }
    public bool? OptionsFromLookup { get; set; }
    public string? LookupSource { get; set; }
    public List<EditDynamicFieldOptions>? Options { get; set; }
    /// <summary>
    /// Options to delete go here by Id, apart from the edited Options.
    /// </summary>
    public List<Guid>? DeletedOptionIds { get; set; }
}
