using System.ComponentModel.DataAnnotations;
using CustomSharedLib.ModuleParameterInfo.Enums;


namespace CustomSharedLib.ModuleParameterInfo;
/// <summary>
/// The MaxLength limits here only take effect where the request is validated. Keep them in line
/// with the stored lengths.
/// </summary>
public class ModuleParametersRequest
{
    public int SortNo { get; set; }
    [MaxLength(20)] public string Datatype { get; set; }
    [MaxLength(255)] public string ParamId { get; set; }
    [MaxLength(100)] public string ParamText { get; set; }
    [MaxLength(255)] public string ParamHint { get; set; }
    [MaxLength(1000)] public string DefaultValue { get; set; }
    [MaxLength(1000)] public string TheValue { get; set; }
    public bool CanChange { get; set; } = true;  // default true of CanChange
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public bool Downloaded { get; set; }
    public string OptionSourceDocType { get; set; }
    public ParameterLevel ParameterLevel { get; set; }
    public ICollection<ModuleParameterOptionsRequest> ParameterOptions { get; set; }

    // NEW OPTIONAL PROPERTIES
    /// <summary>
    /// Defines risk or strictness: 'Initial', 'Warning', 'Life Safety', 'Critical'
    /// </summary>
    public string ValidationLevel { get; set; }
    /// <summary>
    /// The ParamId of the trigger parameter (e.g. "annWaterSupplyDuration")
    /// </summary>
    public string ParentParamId { get; set; }
    /// <summary>
    /// The logical source/name (e.g. "BuildingGrid", "SprinklerDesignGrid")
    /// </summary>
    public string LookupSource { get; set; }
    /// <summary>
    /// Allows dynamic key/value filters for lookups 
    /// (e.g. columns and values to limit the data for the gridview).
    /// </summary>
    public Dictionary<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropFilterItemDto> LookupFilters { get; set; }
    /// <summary>
    /// The fields not passed in keep their defaults: CanChange stays true, TheValue,
    /// ValidationLevel, ParentParamId and LookupSource stay null, MinValue and MaxValue stay null,
    /// and ParameterLevel takes its enum default.
    /// </summary>
    public ModuleParametersRequest(
            int sortNo, string datatype, string paramId,
            string paramText, string paramHint, string defaultValue,
            string optionSourceDocType, ICollection<ModuleParameterOptionsRequest> parameterOptions,
            Dictionary<string, App.Grpc.Protobuf.Common.v1.DTO.CommonPropFilterItemDto> lookupFilters
        )
    {
        SortNo = sortNo;
        Datatype = datatype;
        ParamId = paramId;
        ParamText = paramText;
        ParamHint = paramHint;
        DefaultValue = defaultValue;
        OptionSourceDocType = optionSourceDocType;
        ParameterOptions = parameterOptions;
        LookupFilters = lookupFilters;
    }
    // Parameterless constructor
    public ModuleParametersRequest() { }
}

/// <summary>
/// Keys must be unique within one setting. Stored options carry a unique index on setting and Key,
/// so a duplicate fails on save.
/// </summary>
public record ModuleParameterOptionsRequest
{
    [MaxLength(100)]
    public string Key { get; set; }
    [MaxLength(1000)]
    public string Value { get; set; }
    public int SortNo { get; set; }
}
