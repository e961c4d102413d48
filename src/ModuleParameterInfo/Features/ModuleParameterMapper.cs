/*
 * Configures Mapster to map stored module parameters into a result record and then into a response
 * DTO, building each destination through its constructor.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.ServiceContracts.MapperExtensions;
using CustomSharedLib.ModuleParameterInfo.Models;
using Mapster;

namespace CustomSharedLib.ModuleParameterInfo.Features;

public class ModuleParameterMapper : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Flexible matching pairs members whose names differ only in casing style, so ParamId can
        // match paramId.
        config.Default
            .NameMatchingStrategy(NameMatchingStrategy.Flexible);

        config.AddCustomMapping(false, 3);

        config.NewConfig<ModuleParameters, ModuleParameterResult>()
            .MapToConstructor(true);

        config.NewConfig<ModuleParameterResult, ModuleParameterResponseV1>()
            .MapToConstructor(true);
    }
}

public record ParamOptions
{
    public string Key { get; set; }
    public string Value { get; set; }
    public int SortNo { get; set; }
}

public record ModuleParameterResult : ModuleParameters
{
    public string CategoryName { get; set; }

    /// <summary>
    /// Stays 1 after mapping from ModuleParameters, which has no category sort field.
    /// </summary>
    public int CategorySortNo { get; set; } = 1;
}
