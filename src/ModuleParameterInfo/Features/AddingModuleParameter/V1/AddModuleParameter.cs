using BuildingBlocks.Core.CQRS;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;

/// <summary>
/// Command to register one parameter. Id becomes the new entry's key, and option keys must be
/// distinct.
/// </summary>
public record AddModuleParameter(Guid Id, string CategoryName, int? CategorySortNo, int SortNo,
    EnumIndicatorType Datatype, string? DefaultValue, string? ParamHint, string ParamId, string ParamText, string ValidationLevel,
    string? OptionSourceDocType, EnumParameterLevel ParameterLevel, decimal? MinValue, decimal? MaxValue,
    string? CustomFields, List<GenOperationFilter>? LookupFilters, string? LookupSource, string? ParentParamId,
    List<ParamOptions>? Options) : ICommand<ModuleParameterResult>;
