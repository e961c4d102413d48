/*
 * Reads module parameters and their options from the service's database, and changes or adds them
 * by sending MediatR commands. It can also fill a parameter's options from the records of a lookup
 * document type. A single read maps the stored row and converts its value with the inherited
 * ConvertParameterValue. The full list is built by the inherited list overload, then has its
 * options replaced from lookups wherever an OptionSourceDocType is set. Uploading sends one
 * AddModuleParameter per parameter, one after another.
 */
using CustomSharedLib.LookupConfigs;
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Features.AlteringModuleParameter.V1;
using CustomSharedLib.Services;

namespace CustomSharedLib.ModuleParameterInfo.Contracts;

/// <summary>
/// Reads and converts the module parameters stored in the service's database; the conversion and
/// list logic comes from SharedModuleParameterService.
/// </summary>
public record ModuleParameterService : SharedModuleParameterService, IModuleParameterService
{
    private readonly IDbContext _context;
    private readonly IMediator _mediator;
    private readonly ICustomEntityLookup _lookup;
    private readonly ILogger<ModuleParameterService> _logger;

    /// <summary>
    /// The mapper goes to the base, which provides the _mapper used below.
    /// </summary>
    public ModuleParameterService(IDbContext context, IMapper mapper, IMediator mediator, ICustomEntityLookup lookup, ILogger<ModuleParameterService> logger) : base(mapper)
    {
        _context = context;
        _mediator = mediator;
        _lookup = lookup;
        _logger = logger;
    }

    public async Task<ModuleParametersRequest> GetByParamIdModuleParameter(string paramId)
    {
        // The options are loaded together with the row. When no row matches, the result is null
        // rather than an exception.
        var entry = await _context.Set<ModuleParameters>().Include(f => f.ParameterOptions)
            .FirstOrDefaultAsync(f => f.ParamId == paramId);
        return entry == null ? null : _mapper.Map<ModuleParametersRequest>(entry);
    }

    public async Task<T?> GetByParamIdModuleParameterValue<T>(string paramId) where T : struct
    {
        var entry = await GetByParamIdModuleParameter(paramId);
        // The stored value wins, and DefaultValue is used only when TheValue is null. For an
        // unknown paramId both are null, so the converter receives null.
        return ConvertParameterValue<T>(entry?.TheValue ?? entry?.DefaultValue);
    }

    public async Task ChangeParameterState(string ParamId, bool CanChange)
    {
        await _mediator.Send(new AlterModuleParameter(ParamId, CanChange));
    }

    public async Task<List<ModuleParameterResult>> GetAllModuleParams(bool? WithOptions = true)
    {
        var entries = await _context.Set<ModuleParameters>().Include(f => f.ParameterOptions).ToListAsync();
        var categories = await _context.Set<ParameterCategories>().ToListAsync();
        // The inherited overload takes the loaded lists; both tables are read whole, with no
        // filter.
        var results = GetAllModuleParams(entries, categories, WithOptions);
        // For these items the options are replaced by lookup records even when WithOptions is
        // false.
        foreach (var item in results.Where(f => f.OptionSourceDocType != null))
            GetParamOptionFromSourceDocType(item, false);
        return results;
    }

    /// <summary>
    /// Fills the item's options from the records of its OptionSourceDocType. With ValidateValue the
    /// lookup is limited to the item's value, and null comes back when no record has it.
    /// </summary>
    public ICollection<ModuleParameterOptions> GetParamOptionFromSourceDocType(ModuleParameterResult item, bool ValidateValue = false)
    {
        // With ValidateValue, the lookup is filtered to a list holding only the item's current
        // value; otherwise no filter is passed. The call waits synchronously for the lookup.
        var lookup = _lookup.GetCustomLookupByDocCode(item.OptionSourceDocType, _logger,
            ValidateValue ? new List<string> { item.TheValue } : null).GetAwaiter().GetResult();
        // Without ValidateValue, an empty lookup is not treated as a miss: the item's options
        // simply become an empty list.
        if (ValidateValue && (lookup?.Items == null || lookup.Items.Count == 0))
            return null;

        // Options follow the lookup's order with SortNo counting from 1, so three records get 1, 2
        // and 3. A record Id that is not a Guid gets a new random Guid on every call, while Key
        // keeps the Id text.
        item.ParameterOptions = (lookup?.Items ?? new()).Select((f, i) => new ModuleParameterOptions
        {
            Id = Guid.TryParse(f.Id, out var id) ? id : Guid.NewGuid(),
            ModuleParameterId = item.Id,
            Key = f.Id,
            Value = f.Text,
            SortNo = i + 1
        }).ToList();
        return item.ParameterOptions;
    }

    /// <summary>
    /// Adds each parameter of each category through AddModuleParameter.
    /// </summary>
    public async Task UploadModuleParameters(List<CategoryWithParams> categoryWithParams, CancellationToken cancellationToken = default)
    {
        foreach (var category in categoryWithParams)
        {
            // A category whose Params is null throws here.
            foreach (var p in category.Params)
            {
                // Each command is awaited before the next, so an exception stops the upload after
                // the earlier parameters have already been added. Null options stay null, and both
                // the category's SortNo and the parameter's SortNo are passed.
                await _mediator.Send(new AddModuleParameter(category.CategoryName, p.Datatype, p.ParamId, p.ParamText, p.ParamHint,
                    p.DefaultValue, p.ParentParamId, p.ValidationLevel, p.LookupSource, p.OptionSourceDocType, category.SortNo, p.SortNo,
                    p.MinValue, p.MaxValue, p.ParameterLevel,
                    p.ParameterOptions?.Select(o => new ParamOptions { Key = o.Key, Value = o.Value, SortNo = o.SortNo }).ToList(),
                    null, p.LookupFilters), cancellationToken);
            }
        }
    }
}
