using CustomSharedLib.Enums;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;

/// <summary>
/// Dynamic field with stored value — extends the definition with the current value.
/// Use this when retrieving fields for a specific record.
/// </summary>
public record DynamicFieldWithValueResult : DynamicFieldResult
{
    /// <summary>
    /// Held as a string whatever the Datatype.
    /// </summary>
    public string? TheValue { get; set; }
    /// <summary>
    /// May be null.
    /// </summary>
    public Guid? RecordId { get; set; }
}
