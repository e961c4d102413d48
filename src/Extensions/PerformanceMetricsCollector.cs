/*
 * Gathers process and garbage-collector figures on demand and keeps running per-operation totals
 * in memory. RecordOperationMetrics folds each call's duration and outcome into a
 * ConcurrentDictionary keyed by operation name. GetCurrentMetrics turns those totals into a call
 * count, average milliseconds and success percentage. The totals live only in this instance, so
 * every caller of the same instance shares them and they are lost when it is discarded. All three
 * methods complete synchronously despite returning Task.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CustomSharedLib.Infrastructure.PerformanceMonitoring;

namespace CustomSharedLib.Extensions
{
    public class PerformanceMetricsCollector : IPerformanceMetricsCollector
    {
        private readonly ILogger<PerformanceMetricsCollector> _logger;
        private readonly IMemoryCache _cache;
        private readonly ConcurrentDictionary<string, OperationMetrics> _operationMetrics;

        public PerformanceMetricsCollector(ILogger<PerformanceMetricsCollector> logger, IMemoryCache cache)
        {
            _logger = logger;
            _cache = cache;
            _operationMetrics = new ConcurrentDictionary<string, OperationMetrics>();
        }

        public async Task<PerformanceMetricsDto> CollectMetricsAsync()
        {
            using var process = Process.GetCurrentProcess();
            // Byte counts are divided by 1024 twice with integer division, so results are whole
            // mebibytes rounded down; 1,572,864 bytes gives 1. GetTotalMemory(false) reads the
            // heap size without forcing a collection first.
            var metrics = new PerformanceMetricsDto
            {
                Timestamp = DateTime.UtcNow,
                WorkingSetMB = process.WorkingSet64 / 1024 / 1024,
                PrivateMemoryMB = process.PrivateMemorySize64 / 1024 / 1024,
                ThreadCount = process.Threads.Count,
                GCGen0Collections = GC.CollectionCount(0),
                GCGen1Collections = GC.CollectionCount(1),
                GCGen2Collections = GC.CollectionCount(2),
                TotalMemoryMB = GC.GetTotalMemory(false) / 1024 / 1024
            };

            return metrics;
        }

        public async Task RecordOperationMetrics(string operationName, TimeSpan duration, bool success)
        {
            // The first call for a name stores the seed object; later calls replace the entry with
            // a new object rather than mutating it. Under contention the update lambda may run
            // more than once, but it only reads existing and builds a new object. Example: a 100
            // ms success followed by a 300 ms failure leaves TotalCalls 2, TotalDuration 400 ms
            // and SuccessCount 1.
            _operationMetrics.AddOrUpdate(operationName,
                new OperationMetrics 
                { 
                    TotalCalls = 1,
                    TotalDuration = duration,
                    SuccessCount = success ? 1 : 0
                },
                (key, existing) => new OperationMetrics
                {
                    TotalCalls = existing.TotalCalls + 1,
                    TotalDuration = existing.TotalDuration + duration,
                    SuccessCount = existing.SuccessCount + (success ? 1 : 0)
                });

            await Task.CompletedTask;
        }

        public async Task<Dictionary<string, object>> GetCurrentMetrics()
        {
            var result = new Dictionary<string, object>();
            
            foreach (var operation in _operationMetrics)
            {
                var metrics = operation.Value;
                // From the example totals this yields AverageDuration 200 and SuccessRate 50.
                // Every stored entry has TotalCalls of at least 1, so neither division sees zero.
                // The values are anonymous objects, readable through serialization or reflection
                // rather than typed access.
                result[operation.Key] = new
                {
                    TotalCalls = metrics.TotalCalls,
                    AverageDuration = metrics.TotalDuration.TotalMilliseconds / metrics.TotalCalls,
                    SuccessRate = (double)metrics.SuccessCount / metrics.TotalCalls * 100
                };
            }

            return await Task.FromResult(result);
        }
    }

    /// <summary>
    /// Running totals for one operation name; RecordOperationMetrics replaces the whole object on
    /// each update.
    /// </summary>
    public class OperationMetrics
    {
        public long TotalCalls { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public long SuccessCount { get; set; }
    }
}
