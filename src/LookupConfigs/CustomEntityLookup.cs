/*
 * Builds lookup lists and filtered queries for entity types chosen at runtime from the EF Core
 * model, picked by a DocCode or SharedDocCode attribute on the CLR type. GetCustomLookupByDocCode
 * resolves the type, collects its IsLookup and Searchable properties, and passes the filters,
 * orders, ids and search text to the non-generic FilterEntities. It then projects the rows onto
 * their lookup properties, turns each row into a CommonLookupResDto and pages the list in memory.
 * FilterEntities builds its Where clause through reflection and expression trees, because the
 * entity type is only known as a Type value. The generic overload does the same for a typed query
 * and a single search string.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CustomSharedLib.LookupConfigs
{
    /// <summary>
    /// Holds the context and a Mapster mapper for its whole lifetime; the context's model is both
    /// the source of entity types and the check for which properties are real columns.
    /// </summary>
    public class CustomEntityLookup<TContext> : ICustomEntityLookup
        where TContext : DbContext
    {
        /// <summary>
        /// Used for model metadata and as the root of every query built here.
        /// </summary>
        private TContext _context { get; set; }
        /// <summary>
        /// Maps the anonymous document rows onto DictionaryDocumentLookupResult by matching member
        /// names.
        /// </summary>
        private IMapper _mapper { get; set; }
        public CustomEntityLookup(TContext dbContext, IMapper mapper)
        {
            _context = dbContext;
            _mapper = mapper;
        }
        /// <summary>
        /// With isForLookup false, every DocCode-tagged entity type is listed. With true, only
        /// types having at least one IsLookup property are listed. DocDesc holds Desc_en and
        /// DocDesc_ar holds Desc_ar, or null without a DocDescriptionAttribute.
        /// </summary>
        public Task<List<DictionaryDocumentLookupResult>> GetAllDocumentsCanLookup(bool isForLookup = true)
        {
            // Reads the in-memory model metadata only, so no database query runs here.
            var data = _context.Model.GetEntityTypes()
                .Where(entityType =>
                    entityType.ClrType.GetCustomAttributes<DocCodeAttribute>().Any()
                )
                .Select(entityType => new
                {
                    DocCode = entityType.ClrType.GetCustomAttribute<DocCodeAttribute>().Name,
                    DocDesc = entityType.ClrType.GetCustomAttributes<DocDescriptionAttribute>().Any()
                        ? entityType.ClrType.GetCustomAttribute<DocDescriptionAttribute>().Desc_en
                        : null,
                    DocDesc_ar = entityType.ClrType.GetCustomAttributes<DocDescriptionAttribute>().Any()
                        ? entityType.ClrType.GetCustomAttribute<DocDescriptionAttribute>().Desc_ar
                        : null,
                    CanLookup = entityType.ClrType.GetProperties().Any(prp => prp.GetCustomAttributes<IsLookupAttribute>().Any())
                }
                )
                .Where(f => isForLookup ? f.CanLookup : true);
            // The query is wrapped in a completed Task because all of the work here is
            // synchronous.
            return Task.FromResult(data.Select(f => _mapper.Map<DictionaryDocumentLookupResult>(f)).ToList());
        }

        public IQueryable<object> FilterEntities(
           Type entityType,
           ILogger? logger,
           List<string>? ids,
           IDictionary<string, CommonPropFilterItemDto>? filters,
           Dictionary<string, object>? searchFilter,
           IDictionary<string, CommonPropOrderValue>? orders
           )
        {
            // Starts from the context's set for the runtime type; each later step wraps this
            // query.
            var query = _context.Set(entityType).AsQueryable();

            // تحديد نوع الـ Id (افترضنا أن الحقل الرئيسي هو "Id")
            var idType = entityType.GetProperties()
                .Where(f => f.Name.ToLower().Equals("id"))
                .FirstOrDefault()?.PropertyType;

            // Every caller needs a property named "id" in any casing; it is used as the second
            // type argument of the filter helpers.
            if (idType == null)
            {
                throw new ValidationException("Unknown Id field");
            }
            if (filters != null)
            {
                // ApplyFilters is generic over entity and id types known only at runtime, so it is
                // closed with MakeGenericMethod and invoked by reflection; filters run before
                // ordering and before the search and id conditions.
                query = (IQueryable)typeof(EfQueryExtensions)
                    .GetMethod("ApplyFilters", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(entityType, idType)
                    .Invoke(null, [query, filters, logger]);
            }
            if (orders != null)
            {
                // Orders are applied before the Where built below; a Where added after an OrderBy
                // keeps that ordering.
                query = (IQueryable)typeof(EfQueryExtensions)
                    .GetMethod("ApplyOrders", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(entityType, idType)
                    .Invoke(null, [query, orders, logger]);
            }

            // بناء التعبير الديناميكي للتصفية
            var parameter = Expression.Parameter(entityType, "x");
            Expression? whereExpression = null;

            if (searchFilter != null)
            {
                foreach (var kvp in searchFilter)
                {
                    var fieldName = kvp.Key;
                    var searchValue = kvp.Value;
                    // Expression.Property throws when the key is not a property of entityType, so
                    // every key must be a real property name.
                    var field = Expression.Property(parameter, fieldName);

                    Expression condition;
                    if (field.Type == typeof(string))
                    {
                        // معالجة النصوص
                        var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
                        var fieldToLower = Expression.Call(field, toLowerMethod);
                        // The value is typed as string here, so a non-string value for a string
                        // field fails while the tree is being built; GetCustomLookupByDocCode
                        // always passes the search text.
                        var valueToLower = Expression.Call(Expression.Constant(searchValue, typeof(string)), toLowerMethod);
                        var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                        condition = Expression.Call(fieldToLower, containsMethod, valueToLower);
                    }
                    else
                    {
                        // معالجة باقي الأنواع
                        // The text is converted to the field type; a field it does not convert to
                        // matches no row.
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(field.Type);
                        // Example: for an int field and the value "42", the converter accepts it
                        // and the condition is x.Field == 42; for "abc" the condition is the
                        // constant false.
                        condition = converter.IsValid(searchValue)
                            ? Expression.Equal(field, Expression.Constant(converter.ConvertFromInvariantString(searchValue.ToString()), field.Type))
                            : Expression.Constant(false);
                    }

                    // Search conditions are joined with OR, so a row matches when any one field
                    // matches; for search "ab" over Name and Code the result is
                    // Name.ToLower().Contains("ab") || Code.ToLower().Contains("ab").
                    whereExpression = whereExpression == null
                        ? condition
                        : Expression.OrElse(whereExpression, condition);
                }
            }

            // Given ids keep only the rows with one of them; an id that does not convert to the Id
            // type matches no row.
            if (ids != null && ids.Any())
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(idType);
                // Example: ids ["5", "x"] with an int Id drop "x" and give x.Id == 5. If no id
                // converts, DefaultIfEmpty supplies a single false constant, so Aggregate has an
                // element and the result is no rows.
                var idCondition = ids.Where(f => f != null && converter.IsValid(f))
                    .Select(f => (Expression)Expression.Equal(Expression.Property(parameter, "Id"), Expression.Constant(converter.ConvertFromInvariantString(f), idType)))
                    .DefaultIfEmpty(Expression.Constant(false))
                    .Aggregate(Expression.OrElse);
                // The id list narrows the search with AND, so a row needs a search match and a
                // listed id.
                whereExpression = whereExpression == null ? idCondition : Expression.AndAlso(whereExpression, idCondition);
            }

            if (whereExpression != null)
            {
                // Without an explicit delegate type, Expression.Lambda infers Func<entityType,
                // bool> from the parameter and the boolean body, which is the shape
                // Queryable.Where needs.
                var lambda = Expression.Lambda(whereExpression, parameter);
                Expression.Lambda(typeof(Func<,>).MakeGenericType(entityType, typeof(bool)), whereExpression, parameter);

                // Queryable.Where is closed over the runtime type. The cast to IQueryable<object>
                // works because IQueryable<T> is covariant and entity types are reference types.
                query = (IQueryable<object>)typeof(Queryable)
                    .GetMethods()
                    .Where(m => m.Name == "Where" && m.IsGenericMethodDefinition)
                    .First(m => m.GetParameters().Length == 2)
                    .MakeGenericMethod(entityType)
                    .Invoke(null, new object[] { query, lambda });
            }

            return (IQueryable<object>)query;
        }

        /// <summary>
        /// Same pipeline as the non-generic overload, applied to a query the caller supplies. It
        /// takes one search string tried against every Searchable property and does no id
        /// filtering, even though an ids list is accepted.
        /// </summary>
        public IQueryable<TList> FilterEntities<TList>(
            IQueryable<TList> lst,
            ILogger? logger,
            List<string>? ids,
            IDictionary<string, CommonPropFilterItemDto>? filters,
            IDictionary<string, CommonPropOrderValue>? orders,
            string search = ""
            ) where TList : class
        {
            // The Id type is found by a case-insensitive name match, as in the non-generic
            // overload.
            var idType = typeof(TList).GetProperties()
             .Where(f => f.Name.ToLower().Equals("id"))
             .FirstOrDefault()?.PropertyType;

            if (idType == null)
            {
                throw new ValidationException("Unknown Id field");
            }
            // Declared dynamic so that the IQueryable returned by the reflected helpers can be
            // stored back into the same variable.
            dynamic query = lst;
            if (filters != null)
            {
                query = (IQueryable)typeof(EfQueryExtensions)
                    .GetMethod("ApplyFilters", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(typeof(TList), idType)
                    .Invoke(null, [query, filters, logger]);
            }
            if (orders != null)
            {
                query = (IQueryable)typeof(EfQueryExtensions)
                    .GetMethod("ApplyOrders", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(typeof(TList), idType)
                    .Invoke(null, [query, orders, logger]);
            }


            // بناء التعبير الديناميكي للتصفية
            var parameter = Expression.Parameter(typeof(TList), "x");
            Expression? whereExpression = null;
            var lstProp = typeof(TList).GetDeclaredPropertiesByAttribute<SearchableAttribute>();
            // As in the lookup, a Searchable property that is not a column of the model is left out of the search.
            var entityType = _context.Model.FindEntityType(typeof(TList));
            if (lstProp != null)
            {
                foreach (var kvp in lstProp)
                {
                    if (entityType?.FindProperty(kvp.Name) == null)
                        continue;
                    var fieldName = kvp.Name;
                    var searchValue = search;
                    var field = Expression.Property(parameter, fieldName);
                    Expression? condition = null;
                    // With the default empty search text, Contains("") holds for every non-null
                    // string, so string fields then filter nothing.
                    if (field.Type == typeof(string))
                    {
                        // معالجة النصوص
                        var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
                        var fieldToLower = Expression.Call(field, toLowerMethod);
                        var valueToLower = Expression.Call(Expression.Constant(searchValue, typeof(string)), toLowerMethod);
                        var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                        condition = Expression.Call(fieldToLower, containsMethod, valueToLower);
                    }
                    else
                    {
                        // Enums are parsed by name or number, ignoring case; other types go
                        // through Convert.ChangeType. Example: "3" on an int field gives x.Field
                        // == 3, while "abc" throws, and the empty catch then leaves that property
                        // out of the search.
                        try
                        {
                            object? typedValue;
                            if (field.Type.IsEnum)
                            {
                                typedValue = Enum.Parse(field.Type, search, true);
                            }
                            else
                            {
                                typedValue = Convert.ChangeType(search, field.Type);
                            }

                            // معالجة باقي الأنواع إن نجح التحويل
                            condition = Expression.Equal(field, Expression.Constant(typedValue, field.Type));
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    // A property whose conversion failed adds no condition; if every property
                    // fails, no Where is added.
                    if (condition != null)
                    {
                        whereExpression = whereExpression == null
                        ? condition
                        : Expression.OrElse(whereExpression, condition);
                    }
                }
            }


            if (whereExpression != null)
            {
                var lambda = Expression.Lambda(whereExpression, parameter);
                Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(TList), typeof(bool)), whereExpression, parameter);

                query = (IQueryable<object>)typeof(Queryable)
                    .GetMethods()
                    .Where(m => m.Name == "Where" && m.IsGenericMethodDefinition)
                    .First(m => m.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(TList))
                    .Invoke(null, new object[] { query, lambda });
            }

            // The query only grows by Where and by the helpers, so its runtime type stays an
            // IQueryable of TList.
            return (IQueryable<TList>)query;
        }


        /// <summary>
        /// Returns the lookup rows for the entity whose DocCode (or SharedDocCode) equals docCode,
        /// as Id, primary text and extra key/value pairs, paged when pageIndex is above zero.
        /// </summary>
        public async Task<GetPageCustomLookupResult> GetCustomLookupByDocCode(string docCode,
            ILogger? _logger,
            List<string>? Ids,
            string? search = null,
            IDictionary<string, CommonPropFilterItemDto>? filters = null,
            IDictionary<string, CommonPropOrderValue>? orders = null,
            int? pageIndex = 0, int? pageSize = 0)
        {
            // DocCode attributes are checked first; if two types carry the same code, the first
            // one in model order is used.
            var entityType = _context.Model.GetEntityTypes()
                .Where(e => e.ClrType.GetCustomAttributes<DocCodeAttribute>().Any())
                .Select(e => new { ModelType = e.ClrType, DocCode = e.ClrType.GetCustomAttribute<DocCodeAttribute>().Name })
                .ToList()
                .Where(f => f.DocCode == docCode).FirstOrDefault();
            if (entityType == null)
            {
                //query share entities has not DocCodeAttribute
                entityType = _context.Model.GetEntityTypes()
                .Where(e => e.ClrType.GetCustomAttributes<SharedDocCodeAttribute>().Any())
                .Select(e => new { ModelType = e.ClrType, DocCode = e.ClrType.GetCustomAttribute<SharedDocCodeAttribute>().Name })
                .ToList()
                .Where(f => f.DocCode == docCode).FirstOrDefault();
            }
            // Neither attribute matched, so no entity type can answer the request.
            if (entityType == null)
            {
                throw new ValidationException($"Invalid DocCode:{docCode}");
            }
            Type? EntityModel = entityType.ModelType;
            //EntityModel model for queryable

            Dictionary<string, IsLookupAttribute> lookupProperties=new Dictionary<string, IsLookupAttribute>();
            List<string>? searchableProps = [];
            // الحصول على الخصائص
            var properties = EntityModel.GetProperties();
            var hasIsEnabled = false;
            // The IsEnabled property is matched by name in any casing; its value and type are not
            // checked here.
            if (properties.Where(p => p.Name.ToLower().Equals("isenabled")).Any())
            {
                hasIsEnabled = true;
            }
            if (hasIsEnabled)
            {
                // The enabled-only filter is added only when the caller passed a filters
                // dictionary. With null filters, disabled rows are returned too. A caller's own
                // "IsEnabled" filter is kept.
                filters?.TryAdd("IsEnabled", new CommonPropFilterItemDto { Value = "true" });
            }

            // Lookup properties decide which columns are projected and how each value appears in
            // the result; the Id is always among them, with or without its own attribute.
            foreach (var prop in properties)
            {
                var isLookupAttr = prop.GetCustomAttribute<IsLookupAttribute>();
                if (isLookupAttr != null)
                {
                    lookupProperties.Add(prop.Name, isLookupAttr);
                }
                else if (prop.Name.ToLower().Equals("id"))
                {
                    lookupProperties.Add(prop.Name, new IsLookupAttribute(true));
                }
                // Only columns of the model can be searched in the database, so a Searchable
                // property that is not mapped (e.g. a computed one) is left out of the search.
                if (prop.GetCustomAttribute<SearchableAttribute>() != null && _context.Model.FindEntityType(EntityModel)?.FindProperty(prop.Name) != null)
                {
                    searchableProps.Add(prop.Name);
                }
            }

            // Can only happen when the type has no IsLookup property and no property named id.
            if (!lookupProperties.Any())
            {
                throw new ValidationException("the entity has not any lookup property ");
            }

            Dictionary<string, object> searchDictionary = new Dictionary<string, object>();
            // With no search text or no Searchable column, the dictionary stays empty and
            // FilterEntities adds no search condition.
            if (!string.IsNullOrEmpty(search)
                && searchableProps.Count > 0)
            {
                foreach (var propName in searchableProps)
                {
                    searchDictionary.Add(propName, search);
                }

            }

            // The projection below copies only the lookup properties into a new instance of the
            // same type; all other properties keep their default values.
            var parameter = Expression.Parameter(EntityModel, "x");

            // إنشاء المعاملات لربط الخصائص
            var bindings = lookupProperties.Select(propertyName =>
                Expression.Bind(EntityModel.GetProperty(propertyName.Key), Expression.Property(parameter, propertyName.Key))).ToArray();

            // بناء الـ Lambda Expression
            var lambda = Expression.Lambda(
                Expression.MemberInit(
                    Expression.New(EntityModel), // إنشاء كائن جديد من الكلاس EntityModel
                    bindings),
                parameter // استخدام المتغير الأساسي "x"
            );
            // Filters, orders, search and ids are all applied to the query before the projection.
            var query = FilterEntities(EntityModel, _logger, Ids, filters, searchDictionary, orders);

            List<CommonLookupResDto> lookUpValues = new List<CommonLookupResDto>();
            
            lambda.Compile();

            // تنفيذ الـ Select ديناميكياً
            var selectedQuery = typeof(Queryable).GetMethods()
                .First(m => m.Name == "Select")
                .MakeGenericMethod(EntityModel, EntityModel)
                .Invoke(null, new object[] { query, lambda });

            // ToList runs the database query; everything after this works on rows in memory.
            var result = typeof(Enumerable).GetMethod("ToList")
                .MakeGenericMethod(EntityModel)
                .Invoke(null, new object[] { selectedQuery });

            // Each row is flattened into one CommonLookupResDto; null property values are skipped
            // entirely.
            if (Enumerable.Count(result as IEnumerable<object>) > 0)
            {
                foreach (var item in result as IEnumerable<object>)
                {
                    var lookupItem = new CommonLookupResDto();
                    lookupItem.Text = "";
                    foreach (var kvp in lookupProperties)
                    {
                        var propVal = item.GetType().GetProperty(kvp.Key).GetValue(item);
                        if (propVal != null)
                        {
                            // The property named id in any casing fills Id and never enters Text
                            // or Kv.
                            if (kvp.Key.ToLower().Equals("id"))
                            {
                                lookupItem.Id = propVal.ToString();
                            }
                            else
                            {
                                if (kvp.Value.IsPrimary)
                                {
                                    // Primary values are joined with '~' in the order the
                                    // properties were added. Example: "Cairo" and "EG" give
                                    // "Cairo~EG~" here, and the trailing '~' is removed below,
                                    // giving "Cairo~EG".
                                    lookupItem.Text = lookupItem.Text + propVal + '~';
                                }
                                else
                                {
                                    // The key in Kv is FieldLookupText when set, otherwise the
                                    // property name; Kv.Add means the same key must not appear
                                    // twice for one row.
                                    lookupItem.Kv.Add(kvp.Value.FieldLookupText ?? kvp.Key, propVal.ToString());
                                }

                            }

                        }
                    }
                    // Only the trailing separator is removed; when there is no primary value, Text
                    // stays empty.
                    if (lookupItem.Text.LastIndexOf("~") > -1)
                    {
                        lookupItem.Text = lookupItem.Text.Remove(lookupItem.Text.LastIndexOf('~'), 1);
                    }
                    lookUpValues.Add(lookupItem);
                }
            }
            var finalres = lookUpValues.AsQueryable();
            // An empty list returns a page info with default values and does not use the paging
            // branch.
            if (!finalres.Any())
            {
                return new GetPageCustomLookupResult([], new CommonPageInfoResDto());
            }
            
            int? count = finalres?.Count();
            // A null pageIndex or pageSize becomes -1, so a null pageIndex also leads to the
            // unpaged branch.
            var pgIdx = pageIndex ?? -1;
            var pgSiz = pageSize ?? -1;
            if (pgIdx > 0)
            {
                // Pages start at 1. Example: 45 items, pageIndex 2, pageSize 0 gives a page size
                // of 20, skips 20, takes items 21 to 40, and TotalPages is Ceiling(2.25) = 3.
                pgSiz = pgSiz <= 0 ? 20 : pgSiz;
                var pagingData = finalres
                    .Skip((pgIdx - 1) * pgSiz)
                    .Take(pgSiz).ToList();
                var totalPages = (decimal)count.Value / pgSiz;
                return new GetPageCustomLookupResult(pagingData, new CommonPageInfoResDto
                {
                    PageSize = pgSiz,
                    PageIndex = pgIdx,
                    TotalItems = count ?? 0,
                    TotalPages = (int)Math.Ceiling(totalPages)
                });
            }
            else
            {
                // Without paging, all items come back as a single page whose size equals the item
                // count.
                return new GetPageCustomLookupResult(finalres.ToList(), new CommonPageInfoResDto
                {
                    PageSize = count ?? 0,
                    PageIndex = 1,
                    TotalItems = count ?? 0,
                    TotalPages = 1
                });
            }

        }
    }



}
