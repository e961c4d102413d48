/*
 * Builds ordered ModuleParameterResult lists from stored parameters and their categories, and
 * parses parameter value strings into nullable typed values. GetAllModuleParams inner-joins each
 * parameter to its category on CategoryId and projects each pair into an anonymous shape. It maps
 * that shape with the injected Mapster mapper, then sorts by the category's SortNo and then by the
 * parameter's SortNo. The WithOptions flag only decides whether the projection carries the parent,
 * validation, lookup and min/max fields.
 */
using CustomSharedLib.ModuleParameterInfo;
using CustomSharedLib.ModuleParameterInfo.Contracts;
using CustomSharedLib.ModuleParameterInfo.Enums;
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.ModuleParameterInfo.Models;
using MapsterMapper;

namespace CustomSharedLib.Services;

public partial record SharedModuleParameterService : ISharedModuleParameterService
{
    /// <summary>
    /// Injected Mapster mapper; GetAllModuleParams maps every joined row through it.
    /// </summary>
    public readonly IMapper _mapper;

    public List<ModuleParametersRequest> _moduleParameters = new List<ModuleParametersRequest>();
    public List<CategoryWithParams> _categoryWithParams = new List<CategoryWithParams>();

    public SharedModuleParameterService(IMapper mapper)
    {
        _mapper = mapper;
    }
    /// <summary>
    /// Yields null for a null or empty string without calling the parser, and null when
    /// GenericParser.TryParse fails; otherwise it yields the parsed value.
    /// </summary>
    public virtual T? ConvertParameterValue<T>(string TheValue) where T : struct
    {
        return !string.IsNullOrEmpty(TheValue) && GenericParser.TryParse<T>(TheValue, out T result) ? result : default(T?);
    }
    /// <summary>
    /// The join is inner: a parameter whose CategoryId matches no category is dropped, and one
    /// matching two categories with the same Id appears twice. Example: category A has SortNo 1 and
    /// B has 2, so a B parameter with SortNo 1 still follows an A parameter with SortNo 5.
    /// </summary>
    public virtual List<ModuleParameterResult> GetAllModuleParams(
        List<ModuleParameters> entries,
        List<ParameterCategories> categories,
        bool? WithOptions = true
        )
    {
        List<ModuleParameterResult> data = new List<ModuleParameterResult>();
        // A null WithOptions counts as false.
        if (WithOptions ?? false)
        {
            data = entries.Join(
                                categories,
                                e => e.CategoryId,
                                c => c.Id,
                                (e, c) => new
                                {
                                    e.Id,
                                    e.ParamId,
                                    e.ParamText,
                                    e.ParamHint,
                                    e.ParameterLevel,
                                    e.DefaultValue,
                                    e.TheValue,
                                    e.CanChange,
                                    e.CategoryId,
                                    e.Datatype,
                                    e.ParameterOptions,
                                    e.OptionSourceDocType,
                                    e.SortNo,
                                    CategorySortNo = c.SortNo,
                                    c.CategoryName,
                                    e.ParentParamId,
                                    e.ValidationLevel,
                                    e.LookupSource,
                                    e.MinValue,
                                    e.MaxValue
                                }
                            )
                            .ToList()
                            .Select(f => _mapper.Map<ModuleParameterResult>(f))
                            .OrderBy(f => f.CategorySortNo)
                            .ThenBy(f => f.SortNo)
                            .ToList();
        }
        else
        {
            // ParameterOptions is still carried here; only ParentParamId, ValidationLevel,
            // LookupSource, MinValue and MaxValue are absent, so the mapper has no source for
            // them.
            data = entries.Join(
                       categories,
                       e => e.CategoryId,
                       c => c.Id,
                       (e, c) => new
                       {
                           e.Id,
                           e.ParamId,
                           e.ParamText,
                           e.ParamHint,
                           e.ParameterLevel,
                           e.DefaultValue,
                           e.TheValue,
                           e.CanChange,
                           e.CategoryId,
                           e.Datatype,
                           e.ParameterOptions,
                           e.OptionSourceDocType,
                           e.SortNo,
                           CategorySortNo = c.SortNo,
                           c.CategoryName
                       }
                   )
                   .ToList()
                   .Select(f => _mapper.Map<ModuleParameterResult>(f))
                   .OrderBy(f => f.CategorySortNo)
                   .ThenBy(f => f.SortNo)
                   .ToList();
        }
        // Empty when either input list is empty or nothing joins.
        return data;
    }
}
