/*
 * Declares how module parameters are read, converted, locked or unlocked, and uploaded in bulk,
 * keyed by a string parameter id.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.ModuleParameterInfo.Enums;
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.ModuleParameterInfo.Models;

namespace CustomSharedLib.ModuleParameterInfo.Contracts;

public interface IModuleParameterService
{
    Task<ModuleParametersRequest> GetByParamIdModuleParameter(string paramId);
    Task ChangeParameterState(string ParamId, bool CanChange);

    /// <summary>
    /// The struct constraint and Nullable&lt;T&gt; result let a conversion report no value as null
    /// rather than default(T).
    /// </summary>
    Nullable<T> ConvertParameterValue<T>(string TheValue) where T : struct;

    ICollection<ModuleParameterOptions> GetParamOptionFromSourceDocType(ModuleParameterResult item, bool ValidateValue = false);
    Task<List<ModuleParameterResult>> GetAllModuleParams(bool? WithOptions = true);

    /// <summary>
    /// Async counterpart that takes a parameter id rather than a raw string value, with the same
    /// struct constraint and nullable result.
    /// </summary>
    Task<Nullable<T>> GetByParamIdModuleParameterValue<T>(string paramId) where T : struct;

    Task UploadModuleParameters(List<CategoryWithParams> categoryWithParams, CancellationToken cancellationToken = default);
}
