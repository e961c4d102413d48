using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CustomSharedLib.Extensions;
/// <summary>
/// Interface for query optimization service to manage and optimize query performance.
/// </summary>
public interface IQueryOptimizationService
{
    /// <summary>
    /// Both require reference-type entities; the first returns a still-composable query, the second
    /// materialises it.
    /// </summary>
    IQueryable<T> OptimizeQuery<T>(IQueryable<T> query) where T : class;
    Task<List<T>> ExecuteOptimizedQuery<T>(IQueryable<T> query) where T : class;
}
