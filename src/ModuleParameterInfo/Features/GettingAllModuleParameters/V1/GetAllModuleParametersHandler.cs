/*
 * Lists every module parameter that has a matching category, ordered by category SortNo and then
 * by parameter SortNo. When WithOptions is true, each entity is loaded with its options and mapped
 * directly. Otherwise an anonymous projection is mapped instead. Items with an OptionSourceDocType
 * are then passed to the module parameter service before the list is returned.
 */
using FluentValidation.Results;

namespace CustomSharedLib.ModuleParameterInfo.Features.GettingAllModuleParameters.V1;

public record GetAllModuleParametersResult(List<ModuleParameterResult> Items);

public class GetAllModuleParametersValidator : AbstractValidator<GetAllModuleParameters>
{
    /// <summary>
    /// With no rules, every request passes validation at the endpoint.
    /// </summary>
    public GetAllModuleParametersValidator() { }
}

public class GetAllModuleParametersHandler
    (IDbContext context, ILogger<GetAllModuleParametersHandler> logger, IMapper mapper, IModuleParameterService moduleParameterService)
    : IQueryHandler<GetAllModuleParameters, GetAllModuleParametersResult>
{
    public async Task<GetAllModuleParametersResult> Handle(GetAllModuleParameters request, CancellationToken cancellationToken)
    {
        logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllModuleParameters), request);

        List<ModuleParameterResult> results = new List<ModuleParameterResult>();
        // Only a value equal to true takes this branch. Parameters are loaded into memory first,
        // so the join and sorting run in memory over the categories set. The inner join drops any
        // parameter whose CategoryId matches no category. For example, category SortNo 1 holding
        // parameters with SortNo 5 and 2, plus category SortNo 2 holding parameter SortNo 1, gives
        // the order 2, 5, 1.
        if (request.WithOptions == true)
			results = (
                            from e in await context.Set<ModuleParameters>().Include(f => f.ParameterOptions).ToListAsync()
                            join c in context.Set<ParameterCategories>()
                                             on e.CategoryId equals c.Id
                            select mapper.Map<ModuleParameterResult>(e) with { CategorySortNo = c.SortNo, CategoryName = c.CategoryName }
                      )
                      .Select(f => mapper.Map<ModuleParameterResult>(f))
                      .OrderBy(f => f.CategorySortNo)
                      .ThenBy(f => f.SortNo)
                      .ToList();
        else
            results = (
                            from e in await context.Set<ModuleParameters>().ToListAsync()
                            join c in context.Set<ParameterCategories>()
                                             on e.CategoryId equals c.Id

                            select new
                            {
                                // Category fields sit beside the entity fields so the mapper can
                                // fill CategorySortNo and CategoryName, which the sort needs.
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
                         .Select(f => mapper.Map<ModuleParameterResult>(f))
                         .OrderBy(f => f.CategorySortNo)
                         .ThenBy(f => f.SortNo)
                         .ToList();

        if (results != null && results.Count > 0)
        {
            foreach (var item in results)
            {
                if (item.OptionSourceDocType != null)
                {
                    // The service receives the item itself, and nothing is assigned from the call,
                    // so any option data must be set on the item in place.
                    moduleParameterService.GetParamOptionFromSourceDocType(item, false);
                }
            }
        }

        return new GetAllModuleParametersResult(results);
    }
}
