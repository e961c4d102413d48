/*
 * Defines a constructor that turns an add-parameter request in API form into the record's internal
 * shape. Decimal bounds become doubles, a missing category sort number becomes 1, and custom
 * fields arrive as a JSON string that is parsed into a string dictionary. The call then chains to
 * the record's other constructor.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using CustomSharedLib.ModuleParameterInfo.Enums;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;

public partial record AddModuleParameter
{
    /// <summary>
    /// Id is assigned only after the chained constructor runs. A null CustomFields stays null
    /// rather than being parsed, so an empty dictionary is never produced from null, and
    /// CategorySortNo null is passed on as 1.
    /// </summary>
    public AddModuleParameter(Guid Id, string CategoryName, int? CategorySortNo, int SortNo,
    string Datatype, string? DefaultValue, string? ParamHint, string ParamId, string ParamText, string ValidationLevel,
    string? OptionSourceDocType, ParameterLevel ParameterLevel, decimal? MinValue, decimal? MaxValue,
    string? CustomFields, Dictionary<string, CommonPropFilterItemDto>? LookupFilters, string? LookupSource, string? ParentParamId,
    List<ParamOptions>? Options)
        : this(CategoryName, Datatype, ParamId, ParamText, ParamHint, DefaultValue, ParentParamId, ValidationLevel, LookupSource,
            OptionSourceDocType, CategorySortNo ?? 1, SortNo, (double?)MinValue, (double?)MaxValue, ParameterLevel, Options,
            CustomFields == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(CustomFields), LookupFilters)
        => this.Id = Id;
}
