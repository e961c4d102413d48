/*
 * Declares synchronous module-parameter helpers. Unlike IModuleParameterService, its
 * GetAllModuleParams takes the entries and categories from the caller as lists.
 */
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.ModuleParameterInfo.Models;

namespace CustomSharedLib.Services;

public interface ISharedModuleParameterService
{

    public Nullable<T> ConvertParameterValue<T>(string TheValue) where T : struct;

    public List<ModuleParameterResult> GetAllModuleParams(List<ModuleParameters> entries, List<ParameterCategories> categories, bool? WithOptions = true);

}
