/*
 * Checks a new module parameter against stored data and stages the rows it needs in the context. A
 * parameter whose id or text already exists is returned with false. Otherwise the named category
 * is reused or created, a new ModuleParameters entity is built from the request, and its options
 * are staged. The entity comes back with true. The category and options are added to their sets
 * here, but the returned entity is not, and nothing is saved.
 */
namespace CustomSharedLib.ModuleParameterInfo.Features;

using AddingModuleParameter.V1;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.ModuleParameterInfo.Enums;
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore;


public class ModuleParameterValidation(IDbContext context) : IModuleParameterValidation
{
    private readonly IDbContext _context = context;

    /// <summary>
    /// The bool is false when an existing parameter matched and true when the returned entity is
    /// newly built.
    /// </summary>
    public async Task<(ModuleParameters moduleParameters, bool ValidationErrorResult)> AddValidation(AddModuleParameter r, CancellationToken cancellationToken)
    {
        if (r == null)
            throw new ValidationException("request is empty");

        // Either field can match, ignoring case and outer spaces, so a request ParamId of " Rate "
        // finds a stored "rate". When several rows match, the row returned is whichever the query
        // yields first.
        var existingParam = await _context.Set<ModuleParameters>()
            .Where(f => f.ParamId.Trim().ToLower().Equals(r.ParamId.Trim().ToLower()) || f.ParamText.Trim().ToLower().Equals(r.ParamText.Trim().ToLower()))
            .FirstOrDefaultAsync();

        if (existingParam != null)
            return (existingParam, false);

        // Unlike the parameter lookup, category names are compared exactly, so "Tax" and "tax" are
        // treated as different categories.
        var category = _context.Set<ParameterCategories>().Where(f => f.CategoryName == r.CategoryName).FirstOrDefault();

        if (category == null)
        {
            // The new category gets its Guid immediately so that entry.CategoryId below can point
            // at it before anything is saved.
            category = new ParameterCategories
            {
                Id = Guid.NewGuid(),
                CategoryName = r.CategoryName,
                SortNo = r.CategorySortNo,
                IsEnabled = true
            };
            _context.Set<ParameterCategories>().Add(category);
        }

        // New parameters are always changeable and enabled. ValidationLevel falls back to "Both"
        // only when the request value is null.
        ModuleParameters entry = new()
        {
            Id = r.Id,
            CategoryId = category.Id,
            SortNo = r.SortNo,
            Datatype = r.Datatype,
            CanChange = true,
            DefaultValue = r.DefaultValue,
            ParamHint = r.ParamHint,
            ParamId = r.ParamId,
            ParamText = r.ParamText,
            CustomFields = r.CustomFields,
            OptionSourceDocType = r.OptionSourceDocType,
            ParameterLevel = r.ParameterLevel,
            MinValue = r.MinValue,
            MaxValue = r.MaxValue,
            LookupSource = r.LookupSource,
            ParentParamId = r.ParentParamId,
            ValidationLevel = r.ValidationLevel ?? EnumValidationLevel.Both.ToString(),
            IsEnabled = true,
            LookupFilters = r.LookupFilters,
        };

        // Null or empty Options skips option handling entirely.
        if ((r.Options?.Any()).GetValueOrDefault())
        {
            var options = r.Options;

            // Keys are compared exactly here. Keys "A","A" give 1 distinct against a count of 2
            // and throw, while "A","a" pass.
            if (options.Select(f => f.Key).Distinct().Count() < options.Count())
                throw new ValidationException($"There is repeated options for a Parameter ({r.ParamText})");

            foreach (var item in options.Distinct())
            {
                // This query reads stored options for the parameter's Id, with keys compared
                // trimmed and case-insensitively. Options staged earlier in this loop are not part
                // of that check.
                if (!_context.Set<ModuleParameterOptions>().Where(f => f.ModuleParameterId == entry.Id && f.Key.Trim().ToLower().Equals(item.Key.Trim().ToLower())).Any())
                {
                    var option = new ModuleParameterOptions
                    {
                        Id = Guid.NewGuid(),
                        Key = item.Key,
                        Value = item.Value,
                        ModuleParameterId = entry.Id,
                        SortNo = item.SortNo,
                    };
                    _context.Set<ModuleParameterOptions>().Add(option);
                }
            }
        }

        return (entry, true);
    }

}
