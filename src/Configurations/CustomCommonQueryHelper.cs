/*
 * Builds filtered, sorted and paged Entity Framework queries from a gRPC page request, and returns
 * entities, mapped results or a row count. Every GetAsync overload delegates to GetAsync_Handler.
 * The handler adds default IsDeleted/IsEnabled filters and a CreatedAt order to the request. It
 * then chains an id restriction, FiltersV3, Filters, Orders, the caller's expression and free-text
 * search before counting and paging. GetCountAsync repeats the same filter setup without paging.
 * Both paths add entries to the caller's own request collections, so a reused request keeps those
 * defaults.
 */
#region using ...
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.LookupConfigs;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Reflection;
#endregion

namespace CustomSharedLib.Configurations;

public record CustomCommonQueryHelper : ICustomCommonQueryHelper
{
    #region ...
    /// <summary>
    /// All four dependencies are set only by the constructor; the context supplies
    /// Set&lt;TEntity&gt;() and the lookup service is used only for free-text search.
    /// </summary>
    private IDbContext _context;
    private ILogger<CustomCommonQueryHelper> _logger;
    private IMapper _mapper;
    private ICustomEntityLookup _customEntityFilter;
    #endregion

    #region ...
    public CustomCommonQueryHelper(IDbContext dbContext, ILogger<CustomCommonQueryHelper> logger
        , IMapper mapper, ICustomEntityLookup customEntityLookup)
    {
        _context = dbContext;
        _logger = logger;
        _mapper = mapper;
        _customEntityFilter = customEntityLookup;
    }
    #endregion

    #region Actions

    #region 
    /// <summary>
    /// Returns the handler's result as is: a null query result reaches the caller as null, and an
    /// empty page keeps its real page info instead of a fresh one.
    /// </summary>
    public async Task<CustomCommonQueryPageResult<TEntity>> GetAsyncV2<TEntity, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId>
    {
        return await GetAsync_Handler<TEntity, TId>(grpcReq, IsLookup, Ids,null, cancellationToken);
    }

    public async Task<CustomCommonQueryPageResult<TResult>> GetAsync<TEntity, TResult>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>>? filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<Guid> where TResult : class, new()
    {
        var pageResult = await GetAsync_Handler<TEntity, Guid>(grpcReq, IsLookup, Ids, filter, cancellationToken);
        // A null or empty handler result becomes an empty list with a default
        // CommonPageInfoResDto, so the counted totals are dropped when there are no items.
        if (pageResult != null && pageResult.Items.Count > 0)
        {
            // Mapping runs per entity after the page is materialized, so only the current page is
            // mapped.
            return new CustomCommonQueryPageResult<TResult>(pageResult.Items.Select(f => _mapper.Map<TResult>(f)).ToList()
                        , pageResult.PageInfo!);
        }
        return new CustomCommonQueryPageResult<TResult>(new List<TResult>(), new CommonPageInfoResDto());
    }

    public async Task<CustomCommonQueryPageResult<TEntity>> GetAsync<TEntity>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>>? filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<Guid>
    {
        var pageResult = await GetAsync_Handler<TEntity, Guid>(grpcReq, IsLookup,Ids, filter, cancellationToken);
        if (pageResult != null && pageResult.Items.Count > 0)
        {
            return new CustomCommonQueryPageResult<TEntity>(pageResult.Items
                        , pageResult.PageInfo!);
        }
        return new CustomCommonQueryPageResult<TEntity>(new List<TEntity>(), new CommonPageInfoResDto());
    }

    /// <summary>
    /// Same shape as the mapped Guid overload but for any id type and without a caller expression.
    /// </summary>
    public async Task<CustomCommonQueryPageResult<TResult>> GetAsync<TEntity, TResult, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId> where TResult : class, new()
    {
        var pageResult = await GetAsync_Handler<TEntity, TId>(grpcReq,IsLookup, Ids,null, cancellationToken);
        if (pageResult != null && pageResult.Items.Count > 0)
        {
            return new CustomCommonQueryPageResult<TResult>(pageResult.Items.Select(f => _mapper.Map<TResult>(f)).ToList()
                        , pageResult.PageInfo!);
        }
        return new CustomCommonQueryPageResult<TResult>(new List<TResult>(), new CommonPageInfoResDto());
    }

    private async Task<CustomCommonQueryPageResult<TEntity>> GetAsync_Handler<TEntity, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>>? filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId>
    {
        //Page Number
        var pageSize = grpcReq?.PageSize ?? 0;
        // A missing or non-positive page index is treated as page 1; e.g. PageIndex 0 with
        // PageSize 20 skips 0 rows. A page size of 0 means no paging at all.
        var _pageNumber = grpcReq?.PageIndex ?? 0;
        var pageNumber = _pageNumber > 0 ? _pageNumber : 1;

        //=== [ADVANCED] === Search
        var FilterSearch = "";
        // The request must be non-null from here on, since it is dereferenced directly.
        if (!String.IsNullOrEmpty(grpcReq!.Search)) FilterSearch = grpcReq!.Search;

        //=== [DEFAULT] ===
        //Add isDeleted if not exist
        var IsDeleted_Key = "";
        var IsEnabled_Key = "";
        PropertyInfo[] properties = typeof(TEntity).GetProperties();
        // The keys take the fixed spellings IsDeleted and IsEnabled when a property matches
        // through Equals2; they stay empty otherwise, which disables those defaults.
        if (properties.Where(f => f.Name.Equals2("isDeleted")).Any()) IsDeleted_Key = "IsDeleted";
        if (properties.Where(f => f.Name.Equals2("isEnabled")).Any()) IsEnabled_Key = "IsEnabled";

        // The CreatedAt ascending order is added only when no order has a non-empty key, so Add
        // cannot collide with an existing CreatedAt entry.
        if (!grpcReq!.Orders.Any() || !grpcReq!.Orders.Where(f => !String.IsNullOrEmpty(f.Key)).Any())
        {
            //Sort default
            //Sorted by createdAt if exist
            if (properties.Where(f => f.Name.Equals2("CreatedAt")).Any()) grpcReq!.Orders.Add("CreatedAt", CommonPropOrderValue.Asc);
        }

        CustomLookupCommonContext? lookupContextObj = null;
        // The lookup context is read only for lookup calls. If the JSON deserializes to null, the
        // object stays null and lookup calls get no default filters.
        if (IsLookup && grpcReq.Context.TryGetValue("lookupContext", out var lookupContext))
        {
            //=== Set addtional condition for query
            lookupContextObj = new();
            lookupContextObj = JsonConvert.DeserializeObject<CustomLookupCommonContext>(lookupContext);
        }

        //===  Where
        //isDeleted default
        if (!String.IsNullOrEmpty(IsDeleted_Key) && !grpcReq!.Filters.ContainsKey(IsDeleted_Key))
        {
            // A caller-supplied IsDeleted filter always wins. Lookups add IsDeleted = false only
            // when a context exists and its route is not Get, so Get-route lookups see deleted
            // rows. Non-lookup calls always add it.
            if (IsLookup && lookupContextObj != null && lookupContextObj.route != CustomLookupRouteType.Get)
            {
                grpcReq!.Filters.Add(IsDeleted_Key, new CommonPropFilterItemDto { Value = "false", ConOp = CommonCondOpValue.Eq });
            }
            else if (!IsLookup)
            {
                grpcReq!.Filters.Add(IsDeleted_Key, new CommonPropFilterItemDto { Value = "false", ConOp = CommonCondOpValue.Eq });
            }
        }

        //isEnabled default
        if (!String.IsNullOrEmpty(IsEnabled_Key) && !grpcReq!.Filters.ContainsKey(IsEnabled_Key))
        {
            //=== Set addtional condition for query
            if (IsLookup && lookupContextObj != null && lookupContextObj.route != CustomLookupRouteType.Get)
            {
                // IsEnabled = true is added only for lookups with a non-Get route; non-lookup
                // queries include disabled rows.
                grpcReq!.Filters.Add(IsEnabled_Key, new CommonPropFilterItemDto { Value = "true", ConOp = CommonCondOpValue.Eq });
            }
        }

        //Filter last
        var query =
        _context.Set<TEntity>()
        .Where(x => Ids != null
        ? Ids.Contains(x.Id!.ToString()!) : true)
        .ApplyFilters<TEntity>(grpcReq?.FiltersV3)
        .ApplyFilters<TEntity, TId>(grpcReq?.Filters ?? new(), _logger)
        .ApplyOrders<TEntity, TId>(grpcReq?.Orders ?? new(), _logger);

        //Error
        if (query == null)
        {
            // A null query ends the call with null; the GetAsync wrappers turn that into an empty
            // page.
            return null!;
        }

        //Filter Cutomized
        if (filter != null)
        {
            // The caller's expression is appended after the dynamic filters and orders and narrows
            // the same set.
            query = query.Where(filter);
        }

        //=== [ADVANCED] === Search Complex
        if (!String.IsNullOrEmpty(FilterSearch))
        {
            // Search text is passed alone to the lookup service, with its other three arguments
            // null.
            query = _customEntityFilter.FilterEntities<TEntity>(query, _logger,null,null,null, FilterSearch);
        }

        decimal _TotalPages = 1;
        // The count runs after all filters and search but before Skip/Take, so TotalItems is the
        // full match count, not the page size.
        var _TotalItems = await query.CountAsync(cancellationToken);
        var items = new List<TEntity>();

        //=== Check Request Page
        if (pageSize > 0)
        {
            //=== Query
            items = await query.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            // Fractional pages round up below; e.g. 45 items with size 20 gives 2.25, reported as
            // 3. Without paging, TotalPages stays 1 even for zero items.
            _TotalPages = ((decimal)_TotalItems / pageSize);
        }
        else
        {
            //=== Query
            items = await query.ToListAsync(cancellationToken);
        }

        // PageIndex reports the normalized page number, not the raw request value.
        return new CustomCommonQueryPageResult<TEntity>(items ?? new List<TEntity>()
            , new CommonPageInfoResDto
            {
                PageSize = pageSize,
                PageIndex = pageNumber,
                TotalItems = _TotalItems,
                TotalPages = (int)Math.Ceiling(_TotalPages),
            });
    }
    #endregion

    #region GetCountAsync

    /// <summary>
    /// Applies the same default filters as the handler but adds no CreatedAt order and does no
    /// paging, so the result matches the handler's TotalItems for the same request.
    /// </summary>
    public async Task<long> GetCountAsync<TEntity, TId>(CommonGetPageReqDto grpcReq, bool IsLookup, List<string>? Ids, Expression<Func<TEntity, bool>>? filter, CancellationToken cancellationToken = default) where TEntity : Aggregate<TId> 
    {
        //=== [ADVANCED] === Search
        var FilterSearch = "";
        if (!String.IsNullOrEmpty(grpcReq!.Search)) FilterSearch = grpcReq!.Search;

        //=== [DEFAULT] ===
        //Add isDeleted if not exist
        var IsDeleted_Key = "";
        var IsEnabled_Key = "";
        PropertyInfo[] properties = typeof(TEntity).GetProperties();
        if (properties.Where(f => f.Name.Equals2("isDeleted")).Any()) IsDeleted_Key = "IsDeleted";
        if (properties.Where(f => f.Name.Equals2("isEnabled")).Any()) IsEnabled_Key = "IsEnabled";

        CustomLookupCommonContext? lookupContextObj = null;
        // The deserialized context only decides which default filters are added; its route is the
        // sole field read.
        if (IsLookup && grpcReq.Context.TryGetValue("lookupContext", out var lookupContext))
        {
            //=== Set addtional condition for query
            lookupContextObj = new();
            lookupContextObj = JsonConvert.DeserializeObject<CustomLookupCommonContext>(lookupContext);
        }

        //===  Where
        //isDeleted default
        if (!String.IsNullOrEmpty(IsDeleted_Key) && !grpcReq.Filters.ContainsKey(IsDeleted_Key))
        {
            //Column Filter Dynamic
            if (IsLookup && lookupContextObj != null && lookupContextObj.route != CustomLookupRouteType.Get)
            {
                grpcReq!.Filters.Add(IsDeleted_Key, new CommonPropFilterItemDto { Value = "false", ConOp = CommonCondOpValue.Eq });
            }
            else if (!IsLookup)
            {
                grpcReq!.Filters.Add(IsDeleted_Key, new CommonPropFilterItemDto { Value = "false", ConOp = CommonCondOpValue.Eq });
            }
        }

        //isEnabled default
        if (!String.IsNullOrEmpty(IsEnabled_Key) && !grpcReq!.Filters.ContainsKey(IsEnabled_Key))
        {
            //Column Filter Dynamic
            //=== Set addtional condition for query
            if (IsLookup && lookupContextObj != null && lookupContextObj.route != CustomLookupRouteType.Get)
            {
                grpcReq!.Filters.Add(IsEnabled_Key, new CommonPropFilterItemDto { Value = "true", ConOp = CommonCondOpValue.Eq });
            }
        }

        // The Ids restriction compares each entity Id by its string form; a null list leaves every
        // row eligible.
        long items_count = 0;
        //Filter last 
        var query = _context.Set<TEntity>()
        .Where(x => Ids != null
        ? Ids.Contains(x.Id!.ToString()!) : true)
        .ApplyFilters<TEntity>(grpcReq?.FiltersV3)
        .ApplyFilters<TEntity, TId>(grpcReq?.Filters ?? new(), _logger)
        .ApplyOrders<TEntity, TId>(grpcReq?.Orders ?? new(), _logger);

        //Filter Cutomized
        if (filter != null)
        {
            // The caller's expression is applied before search, as in the handler.
            query = query.Where(filter);
        }

        if (!String.IsNullOrEmpty(FilterSearch))
        {
            // Search filtering is applied only on this branch, and its filtered query is counted
            // directly.
            items_count = await _customEntityFilter.FilterEntities<TEntity>(query.AsQueryable(), _logger, null,null,null, FilterSearch).CountAsync(cancellationToken);
        }
        else
        {
            // Without search text, the count covers ids, filters, defaults and the caller's
            // expression only.
            items_count = await query.CountAsync(cancellationToken);
        }
        return items_count;
    }
    #endregion
    #endregion
}
