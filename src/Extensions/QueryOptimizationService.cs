/*
 * Wraps EF Core queries so their results are read without change tracking. OptimizeQuery adds
 * AsNoTracking, and ExecuteOptimizedQuery applies it and then materializes the list
 * asynchronously. The returned entities are not tracked by the context, so edits to them are not
 * saved unless they are attached again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.Extensions
{
    public class QueryOptimizationService : IQueryOptimizationService
    {
        private readonly ILogger<QueryOptimizationService> _logger;

        public QueryOptimizationService(ILogger<QueryOptimizationService> logger)
        {
            _logger = logger;
        }

        public IQueryable<T> OptimizeQuery<T>(IQueryable<T> query) where T : class
        {
            return query.AsNoTracking();
        }

        public async Task<List<T>> ExecuteOptimizedQuery<T>(IQueryable<T> query) where T : class
        {
            return await OptimizeQuery(query).ToListAsync();
        }
    }
}
