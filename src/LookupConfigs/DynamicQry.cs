/*
 * Builds LINQ expression trees at run time from property names to filter, search and project
 * entity queries for lookups. GetCustomLookup reads each entity property's IsLookup and Searchable
 * attributes by reflection and checks for an IsEnabled property. It turns the search text into one
 * test per searchable column and hands these, with ids, filters and orders, to the generic
 * FilterEntities overload, which joins the search tests with OR. The matching rows are cut down to
 * the lookup properties, loaded into memory and turned into CommonLookupResDto items through
 * GetPropertyValue. ApplyDynamicFilters is a separate extension that joins its tests with AND
 * instead.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CustomSharedLib.LookupConfigs
{
    /// <summary>
    /// Every member is static and keeps no state between calls; each call builds its own parameter
    /// expression named x.
    /// </summary>
    public static class DynamicQry
    {
        /// <summary>
        /// Starts from the context's whole set of T and ORs one test per entry, so a row matches
        /// when any one test holds; null or empty filters add no Where and return the plain set.
        /// Expression.Property throws if a key names no property of T.
        /// </summary>
        private static IQueryable<T> FilterEntities<T>(IDbContext _context, Dictionary<string, object> filters) where T : class
        {
            IQueryable<T> query = _context.Set<T>();
            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
            Expression condition = null;

            if (filters != null)
            {

                foreach (var filter in filters)
                {
                    string propertyName = filter.Key;
                    object searchValue = filter.Value;

                    MemberExpression property = Expression.Property(parameter, propertyName);

                    Expression orPart;

                    // A string property gets x.Prop.Contains(value); the constant is typed string,
                    // so the value must be a string or null for it to be built.
                    if (property.Type == typeof(string))
                    {
                        // String-based LIKE condition (Contains)
                        var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                        orPart = Expression.Call(property, containsMethod, Expression.Constant(searchValue, typeof(string)));
                    }
                    else
                    {
                        // Exact match (for integers, booleans, etc.)
                        orPart = Expression.Equal(property, Expression.Constant(searchValue));
                    }

                    // Combine the conditions using OR (||)
                    if (condition != null)
                        condition = Expression.OrElse(condition, orPart);
                    else
                        condition = orPart;
                }
            }
            if (condition != null)
            {
                // Build lambda expression: query.Where(x => condition)
                var lambda = Expression.Lambda<Func<T, bool>>(condition, parameter);
                // Example: filters {Name: "ab", Title: "ab"} on two string properties gives x =>
                // x.Name.Contains("ab") || x.Title.Contains("ab").
                query = query.Where(lambda);
            }

            return query;
        }

        /// <summary>
        /// Narrows the source in a fixed order: the id list, then ApplyFilters with filters, then
        /// ApplyOrders with orders, and last the OR-joined search tests as one more Where. The
        /// result stays an IQueryable, so nothing runs against the store here.
        /// </summary>
        private static IQueryable<TSource> FilterEntities<TSource, TId>(IQueryable<TSource> source, ILogger logger, List<string> ids, 
            IDictionary<string, CommonPropFilterItemDto> filters, Dictionary<string, object> searchFilter, IDictionary<string, CommonPropOrderValue> orders)
            where TSource : Aggregate<TId>
        {
            IQueryable<TSource> query = source;
            ParameterExpression parameter = Expression.Parameter(typeof(TSource), "x");
            Expression condition = null;

            // With ids null the test is a constant true and every row passes; otherwise a row
            // passes only if its Id as text is in the list, so an empty list matches no row.
            query = query.Where(x => ids != null
            ? ids.Contains(x.Id.ToString())
            : true)
            .ApplyFilters<TSource, TId>(filters, logger)
            .ApplyOrders<TSource, TId>(orders, logger);

            // A null or empty searchFilter builds no condition, so the query is returned as it
            // stands after ApplyOrders.
            if (searchFilter != null)
            {

                foreach (var filter in searchFilter)
                {
                    string propertyName = filter.Key;
                    object searchValue = filter.Value;

                    MemberExpression property = Expression.Property(parameter, propertyName);

                    Expression orPart;

                    if (property.Type == typeof(string))
                    {
                        // String-based LIKE condition (Contains)
                        var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                        orPart = Expression.Call(property, containsMethod, Expression.Constant(searchValue, typeof(string)));
                    }
                    else
                    {
                        // Exact match (for integers, booleans, etc.), the text converted to the
                        // property type; a property it does not convert to matches no row.
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(property.Type);
                        // IsValid is checked before converting, so a text such as "abc" against an
                        // int column yields a false constant instead of an exception. The constant
                        // is typed as the property type, so nullable columns compare without a
                        // cast, and a false part ORed with the others leaves them to decide the
                        // match.
                        orPart = converter.IsValid(searchValue)
                            ? Expression.Equal(property, Expression.Constant(converter.ConvertFromInvariantString(searchValue.ToString()), property.Type))
                            : Expression.Constant(false);
                    }

                    // Combine the conditions using OR (||)
                    if (condition != null)
                        condition = Expression.OrElse(condition, orPart);
                    else
                        condition = orPart;
                }
            }
            if (condition != null)
            {
                // Build lambda expression: query.Where(x => condition)
                var lambda = Expression.Lambda<Func<TSource, bool>>(condition, parameter);
                // Example: searchFilter {Name: "ab", Qty: "ab"} with Name a string and Qty an int
                // gives x => x.Name.Contains("ab") || false.
                query = query.Where(lambda);
            }

            return query;
        }

        /// <summary>
        /// Looks the property up on the static type T, not the runtime type of entity, and returns
        /// null both when no such public property exists and when its value is null, so a caller
        /// cannot tell the two apart.
        /// </summary>
        public static object GetPropertyValue<T>(T entity, string propertyName)
        {
            PropertyInfo propertyInfo = typeof(T).GetProperty(propertyName);
            return propertyInfo != null ? propertyInfo.GetValue(entity) : null;
        }

        /// <summary>
        /// Reads the source's matching rows and maps each to a lookup item: the id, Text made of the primary
        /// lookup properties joined by '~', and the other lookup properties in Kv, keyed by their
        /// lookup text or else their name.
        /// </summary>
        public static IQueryable<CommonLookupResDto> GetCustomLookup<TSource, TId>(this IQueryable<TSource> source, IDbContext _context, ILogger _logger,
            List<string> Ids, string? search, IDictionary<string, CommonPropFilterItemDto>? filters, IDictionary<string, CommonPropOrderValue>? orders) where TSource : Aggregate<TId>
        {
            // Lookup properties keyed by name, in the order GetProperties returns them; that order
            // is also the order of the parts in Text.
            Dictionary<string, IsLookupAttribute> dictLookUp = new Dictionary<string, IsLookupAttribute>();
            List<string> listSearchable = new List<string>();

            PropertyInfo[] propertyInfos = typeof(TSource).GetProperties();

            bool existsColumn = false;
            // The name match ignores case, but the filter added below uses the key "IsEnabled"
            // exactly as written.
            if (propertyInfos.Where(p => p.Name.ToLower().Equals("isenabled")).Any())
                existsColumn = true;

            if (existsColumn)
            {
                // The enabled filter is only added when the caller passes a dictionary. It goes
                // into that same dictionary; a caller's own "IsEnabled" filter is kept.
                if (filters != null)
                {
                    filters.TryAdd("IsEnabled", new CommonPropFilterItemDto { Value = "true" });
                }
            }

            // Each public property is checked once: an IsLookup attribute puts it in the
            // projection, a property named id in any case without the attribute is added with
            // IsLookupAttribute(true, null), and a mapped Searchable one joins the search list.
            foreach (var propertyInfo in propertyInfos)
            {
                var lookUpAttribute = (IsLookupAttribute?)Attribute.GetCustomAttribute(propertyInfo, typeof(IsLookupAttribute));
                if (lookUpAttribute != null)
                {
                    dictLookUp.Add(propertyInfo.Name, lookUpAttribute);
                }
                else if (propertyInfo.Name.ToLower().Equals("id"))
                    dictLookUp.Add(propertyInfo.Name, new IsLookupAttribute(true, null));

                // A Searchable property that is not mapped (e.g. a computed one) has no column to
                // search, so it is left out.
                if (Attribute.GetCustomAttribute(propertyInfo, typeof(SearchableAttribute)) != null
                    && Attribute.GetCustomAttribute(propertyInfo, typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute)) == null)
                    listSearchable.Add(propertyInfo.Name);
            }

            Dictionary<string, object> filter = new Dictionary<string, object>();
            // One entry per searchable property, all with the same text, so FilterEntities ORs
            // them and a row matches when any searchable column contains or equals it. A null or
            // empty search, or no searchable property, leaves filter empty and adds no search
            // condition.
            if (!string.IsNullOrEmpty(search) && listSearchable.Count > 0)
            {
                foreach (string prop in listSearchable)
                {
                    filter.Add(prop, search);
                }
            }

            var parameter = Expression.Parameter(typeof(TSource), "x");
            // Binds each lookup property to itself, building x => new TSource { P1 = x.P1, ... },
            // so the projection carries only the lookup properties and every other property keeps
            // its default value on the new objects.
            var bindings = dictLookUp.Select(propertyName =>
                    Expression.Bind(typeof(TSource).GetProperty(propertyName.Key), Expression.Property(parameter, propertyName.Key))
            ).ToArray();

            // Expression.New needs a parameterless constructor on TSource, and each bound property
            // needs a setter, or building the tree throws.
            var newEntity = Expression.New(typeof(TSource));
            var selectExpression = Expression.Lambda<Func<TSource, object>>(Expression.MemberInit(newEntity, bindings), parameter);

            // Ids, filters and orders are applied before the projection, so they can refer to any
            // property, not only the lookup ones.
            var query = FilterEntities<TSource, TId>(source, _logger, Ids, filters, filter, orders);

            List<CommonLookupResDto> items = new List<CommonLookupResDto>();

            // ToList runs the query; everything after this line works on the loaded objects in
            // memory.
            var filteredEntities = query
                .Select(selectExpression)
                .ToList();

            if (filteredEntities.Count > 0)
            {
                foreach (var entity in filteredEntities)
                {
                    CommonLookupResDto lookupItem = new CommonLookupResDto();
                    lookupItem.Text = "";

                    foreach (var propertyName in dictLookUp)
                    {
                        // The cast back to TSource holds because the projection created new
                        // TSource objects typed as object.
                        var propertyValue = GetPropertyValue((TSource)entity, propertyName.Key);

                        // Null values are skipped, so a null Id leaves the item's Id unset and a
                        // null non-primary property adds no Kv entry.
                        if (propertyValue != null)
                        {
                            if (propertyName.Key.ToLower().Equals("id"))
                            {
                                lookupItem.Id = propertyValue.ToString();
                            }
                            else
                            {
                                if (propertyName.Value.IsPrimary)
                                {
                                    // Each primary value is followed by '~': values "A" and "B"
                                    // give "A~B~".
                                    lookupItem.Text = lookupItem.Text + propertyValue.ToString() + "~";
                                }
                                else
                                {
                                    lookupItem.Kv.Add(propertyName.Value.FieldLookupText != null ? propertyName.Value.FieldLookupText : propertyName.Key, propertyValue.ToString());
                                }
                            }
                        }
                    }
                    // Drops only the trailing separator, turning "A~B~" into "A~B"; with no
                    // primary value Text stays empty.
                    if (lookupItem.Text.LastIndexOf("~") > -1)
                        lookupItem.Text = lookupItem.Text.Remove(lookupItem.Text.LastIndexOf('~'), 1);
                    items.Add(lookupItem);
                }
            }
            // AsQueryable wraps the in-memory list, so operators a caller adds to the result run
            // in memory, not in the database.
            return items.AsQueryable();
        }

        /// <summary>
        /// Unlike the FilterEntities overloads, this joins its tests with AND, so a row must pass
        /// every entry; null or empty filters return the query unchanged.
        /// </summary>
        public static IQueryable<T> ApplyDynamicFilters<T>(this IQueryable<T> query, Dictionary<string, object> filters)
        {
            if (filters == null || !filters.Any())
                return query;

            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
            Expression condition = null;

            foreach (var filter in filters)
            {
                string propertyName = filter.Key;
                object searchValue = filter.Value;

                MemberExpression property = Expression.Property(parameter, propertyName);
                ConstantExpression value = Expression.Constant(searchValue);

                Expression comparison;

                // Contains is used only when both the property and the value are strings; a string
                // property given a non-string value goes to the else branch and is converted to
                // text for an exact match, so 5 becomes "5".
                if (property.Type == typeof(string) && searchValue is string)
                {
                    var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                    comparison = Expression.Call(property, containsMethod, value);
                }
                else
                {
                    if (property.Type != searchValue.GetType())
                    {
                        // Converts the value to the property type, for example "5" to 5 for an int
                        // or int? property. ChangeType throws if the value cannot be converted.
                        value = Expression.Constant(Convert.ChangeType(searchValue, Nullable.GetUnderlyingType(property.Type) ?? property.Type), property.Type);
                    }
                    comparison = Expression.Equal(property, value);
                }

                // Example: {Name: "ab", Qty: "5"} with Qty an int gives x => x.Name.Contains("ab")
                // && x.Qty == 5.
                condition = condition == null ? comparison : Expression.AndAlso(condition, comparison);
            }

            var lambda = Expression.Lambda<Func<T, bool>>(condition, parameter);
            return query.Where(lambda);
        }
    }
}
