// Stand-in for the maker's private framework BuildingBlocks.ServiceContracts: query helpers, mapping setup, attributes.
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.ServiceContracts
{
    public interface IHasCustomFields
    {
        Dictionary<string, string> CustomFields { get; set; }
    }
}

namespace BuildingBlocks.Persistence.Aggrrgators
{
    public interface IHasCustomFields : BuildingBlocks.ServiceContracts.IHasCustomFields { }
}

namespace BuildingBlocks.ServiceContracts.AttrsHelpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldSqlUniqueAttribute : Attribute { }
}

namespace BuildingBlocks.ServiceContracts.ExtensionsHelpers
{
    public static class CurrentTenantExtension
    {
        /// <summary>The host of the current request, where a tenant's links point.</summary>
        public static string GetTenantHostDomain(IServiceProvider sp, ICurrentTenantAndUserProvider provider)
        {
            var request = provider?.GetHttpContextAccessor()?.HttpContext?.Request;
            return request == null ? "localhost" : $"{request.Scheme}://{request.Host}";
        }
    }
}

namespace BuildingBlocks.ServiceContracts.EfHelpers
{
    internal static class FilterExpressions
    {
        public static PropertyInfo FindProperty(Type type, string name) =>
            type.GetProperty(name ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

        public static object ConvertValue(string value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null) return null;
            if (target == typeof(string)) return value;
            if (target == typeof(Guid)) return Guid.Parse(value);
            if (target.IsEnum) return System.Enum.Parse(target, value, true);
            if (target == typeof(DateTime)) return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            if (target == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Expression Condition(ParameterExpression x, PropertyInfo prop, CommonCondOpValue op, string value, IEnumerable<string> values = null)
        {
            var member = Expression.Property(x, prop);
            Expression Const(string v) => Expression.Constant(ConvertValue(v, prop.PropertyType), prop.PropertyType);
            Expression Call(string method) => Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, prop.PropertyType)),
                Expression.Call(member, typeof(string).GetMethod(method, new[] { typeof(string) })!, Expression.Constant(value ?? "")));
            Expression In() => (values?.Any() == true ? values : (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Select(v => (Expression)Expression.Equal(member, Const(v))).DefaultIfEmpty(Expression.Constant(false)).Aggregate(Expression.OrElse);
            return op switch
            {
                CommonCondOpValue.Neq => Expression.NotEqual(member, Const(value)),
                CommonCondOpValue.Gt => Expression.GreaterThan(member, Const(value)),
                CommonCondOpValue.Gte => Expression.GreaterThanOrEqual(member, Const(value)),
                CommonCondOpValue.Lt => Expression.LessThan(member, Const(value)),
                CommonCondOpValue.Lte => Expression.LessThanOrEqual(member, Const(value)),
                CommonCondOpValue.Contains => Call(nameof(string.Contains)),
                CommonCondOpValue.StartsWith => Call(nameof(string.StartsWith)),
                CommonCondOpValue.EndsWith => Call(nameof(string.EndsWith)),
                CommonCondOpValue.In => In(),
                CommonCondOpValue.NotIn => Expression.Not(In()),
                CommonCondOpValue.IsNull => Expression.Equal(member, Expression.Constant(null, prop.PropertyType)),
                CommonCondOpValue.IsNotNull => Expression.NotEqual(member, Expression.Constant(null, prop.PropertyType)),
                _ => Expression.Equal(member, Const(value)),
            };
        }

        public static IQueryable<T> Filter<T>(IQueryable<T> query, IDictionary<string, CommonPropFilterItemDto> filters, ILogger logger)
        {
            if (filters == null) return query;
            foreach (var (key, item) in filters)
            {
                var prop = FindProperty(typeof(T), key);
                if (prop == null || item == null)
                {
                    logger?.LogWarning("Filter {Key} skipped: {Type} has no such property", key, typeof(T).Name);
                    continue;
                }
                var x = Expression.Parameter(typeof(T), "x");
                query = query.Where(Expression.Lambda<Func<T, bool>>(Condition(x, prop, item.ConOp, item.Value), x));
            }
            return query;
        }

        public static IQueryable<T> Order<T>(IQueryable<T> query, IDictionary<string, CommonPropOrderValue> orders, ILogger logger)
        {
            if (orders == null) return query;
            var first = true;
            foreach (var (key, direction) in orders)
            {
                var prop = FindProperty(typeof(T), key);
                if (prop == null)
                {
                    logger?.LogWarning("Order {Key} skipped: {Type} has no such property", key, typeof(T).Name);
                    continue;
                }
                var x = Expression.Parameter(typeof(T), "x");
                var lambda = Expression.Lambda(Expression.Property(x, prop), x);
                var method = (first ? "OrderBy" : "ThenBy") + (direction == CommonPropOrderValue.Desc ? "Descending" : "");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), prop.PropertyType }, query.Expression, Expression.Quote(lambda)));
                first = false;
            }
            return query;
        }

        public static Expression Group(ParameterExpression x, CommonFiltersV3Dto group)
        {
            var parts = group.Items.Select(i => (i, p: FindProperty(x.Type, i.Field))).Where(t => t.p != null)
                .Select(t => Condition(x, t.p, t.i.ConOp, t.i.Value, t.i.Values))
                .Concat(group.Groups.Select(g => Group(x, g))).Where(e => e != null).ToList();
            if (parts.Count == 0) return null;
            var or = string.Equals(group.Logic, "or", StringComparison.OrdinalIgnoreCase);
            return parts.Aggregate((a, b) => or ? Expression.OrElse(a, b) : Expression.AndAlso(a, b));
        }
    }

    public static class EfQueryExtensions
    {
        /// <summary>
        /// TId is not used in this stub; this does the same as the ApplyFilters overload on
        /// QueryableExtensions.
        /// </summary>
        public static IQueryable<T> ApplyFilters<T, TId>(this IQueryable<T> query, IDictionary<string, CommonPropFilterItemDto> filters, ILogger logger) where T : class
            => FilterExpressions.Filter(query, filters, logger);

        public static IQueryable<T> ApplyOrders<T, TId>(this IQueryable<T> query, IDictionary<string, CommonPropOrderValue> orders, ILogger logger) where T : class
            => FilterExpressions.Order(query, orders, logger);
    }

    public static class QueryableExtensions
    {
        public static IQueryable<T> ApplyFilters<T>(this IQueryable<T> query, CommonFiltersV3Dto filtersV3) where T : class
        {
            if (filtersV3 == null) return query;
            var x = Expression.Parameter(typeof(T), "x");
            var body = FilterExpressions.Group(x, filtersV3);
            return body == null ? query : query.Where(Expression.Lambda<Func<T, bool>>(body, x));
        }

        public static IQueryable<T> ApplyFilters<T>(this IQueryable<T> query, IDictionary<string, CommonPropFilterItemDto> filters, ILogger logger) where T : class
            => FilterExpressions.Filter(query, filters, logger);

        public static IQueryable<T> ApplyOrders<T>(this IQueryable<T> query, IDictionary<string, CommonPropOrderValue> orders, ILogger logger) where T : class
            => FilterExpressions.Order(query, orders, logger);

        public static IQueryable Set(this DbContext context, Type entityType) =>
            (IQueryable)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!.MakeGenericMethod(entityType).Invoke(context, null);

        public static async Task<TOut> ThenApply<TIn, TOut>(this Task<TIn> task, Func<TIn, TOut> apply) => apply(await task);
    }
}

namespace BuildingBlocks.ServiceContracts.MapperExtensions
{
    public static class MapperExtensions
    {
        /// <summary>The conversions between the entities and results and the proto messages (Guid, DateTime, decimal as text or double; null skipped).</summary>
        public static TypeAdapterConfig AddCustomMapping(this TypeAdapterConfig config, bool primitivesOnly, int ignoreLevel)
        {
            config.Default.IgnoreNullValues(true);
            config.Default.UseDestinationValue(m => m.SetterModifier == AccessModifier.None && m.Type.IsGenericType
                && (m.Type.GetGenericTypeDefinition() == typeof(Google.Protobuf.Collections.RepeatedField<>)
                    || m.Type.GetGenericTypeDefinition() == typeof(Google.Protobuf.Collections.MapField<,>)));
            config.ForDestinationType<ModuleParameterResponseV1>().Ignore(d => d.CustomFields); // the library's servers copy these by hand
            config.NewConfig<string, Guid>().MapWith(s => string.IsNullOrEmpty(s) ? Guid.Empty : Guid.Parse(s));
            config.NewConfig<string, Guid?>().MapWith(s => string.IsNullOrEmpty(s) ? null : Guid.Parse(s));
            config.NewConfig<Guid, string>().MapWith(g => g.ToString());
            config.NewConfig<Guid?, string>().MapWith(g => g.HasValue ? g.Value.ToString() : null);
            config.NewConfig<DateTime, string>().MapWith(d => d.ToString("O"));
            config.NewConfig<DateTime?, string>().MapWith(d => d.HasValue ? d.Value.ToString("O") : null);
            config.NewConfig<string, DateTime>().MapWith(s => string.IsNullOrEmpty(s) ? default : DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind));
            config.NewConfig<string, DateTime?>().MapWith(s => string.IsNullOrEmpty(s) ? null : DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind));
            config.NewConfig<decimal, double>().MapWith(d => (double)d);
            config.NewConfig<decimal?, double>().MapWith(d => (double)(d ?? 0));
            config.NewConfig<double, decimal>().MapWith(d => (decimal)d);
            config.NewConfig<double, decimal?>().MapWith(d => (decimal)d);
            return config;
        }

        /// <summary>
        /// The third argument is ignored in this stub; the call goes to the overload above.
        /// </summary>
        public static TypeAdapterConfig AddCustomMapping(this TypeAdapterConfig config, bool flexibleMap, int depth, bool _ = false)
            => config.AddCustomMapping(flexibleMap, depth);
    }
}
