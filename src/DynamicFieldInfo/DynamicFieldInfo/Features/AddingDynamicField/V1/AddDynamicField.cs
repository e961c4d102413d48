/*
 * Plain data records that describe a dynamic field to add to a document, with the option entries
 * it may carry. They hold values only and run no logic.
 */
using System.Collections.Generic;
using CustomSharedLib.Enums;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

public record SharedLibAddDynamicField {

    public string? DocCode { get; set; }
    public int DocumentId { get; set; }

    public Guid DynamicFieldCategoryId { get; set; }

    public int SortNo { get; set; }

    public string FieldLabel { get; set; } = null!;
    /// <summary>
    /// Holds the enum member's name as a string, so the default is the text form of
    /// EnumDataTypes.Text, not its numeric value.
    /// </summary>
    public string Datatype { get; set; } = CustomSharedLib.Enums.EnumDataTypes.Text.ToString();

    public bool IsRequired { get; set; }

    public string? MinValue { get; set; }

    public string? MaxValue { get; set; }

    public string? DefaultValue { get; set; }

    public string? FieldHint { get; set; }

    public string? Notes { get; set; }

    public bool IsEnabled { get; set; } = true;

    public bool? OptionsFromLookup { get; set; } = false;

    public string? LookupSource { get; set; }

    /// <summary>
    /// A new Guid is generated for each instance, so a caller that never sets Id still gets a
    /// distinct key.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid() ;

    public List<EditDynamicFieldOptions> Options { get; set; }

}


public record EditDynamicFieldOptions
{
    public Guid? Id { get; set; }

    public Guid? DynamicFieldId { get; set; }

    public string? OptionKey { get; set; }

    public string? OptionValue { get; set; }

    public string? Notes { get; set; }

    public bool? IsEnabled { get; set; } = true;
}
