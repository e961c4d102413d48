namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;

/// <summary>
/// Dynamic field option — a key/value pair belonging to a dynamic field.
/// </summary>
public record DynamicFieldOptionResult
{
    public Guid Id { get; set; }
    /// <summary>
    /// Holds the Id of the owning DynamicFieldResult.
    /// </summary>
    public Guid DynamicFieldId { get; set; }
    public string? OptionKey { get; set; }
    public string? OptionValue { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Enabled unless set otherwise.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
