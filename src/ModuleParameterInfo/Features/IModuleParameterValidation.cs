/*
 * Declares one async check for adding a module parameter, which returns a tuple of a
 * ModuleParameters entity and a bool named ValidationErrorResult.
 */
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Features.UpdatingModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.ModuleParameterInfo.Features;

public interface IModuleParameterValidation
{
    Task<(ModuleParameters moduleParameters, bool ValidationErrorResult)> AddValidation(AddModuleParameter r, CancellationToken cancellationToken);
}
