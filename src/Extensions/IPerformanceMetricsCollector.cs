using CustomSharedLib.Infrastructure.PerformanceMonitoring;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CustomSharedLib.Extensions;
/// <summary>
/// Interface for collecting performance metrics.
/// </summary>
public interface IPerformanceMetricsCollector
{
    /// <summary>
    /// Collects the current performance metrics.
    /// </summary>
    /// <returns></returns>
    Task<PerformanceMetricsDto> CollectMetricsAsync();
    /// <summary>
    /// Records performance metrics of an operation.
    /// </summary>
    public Task RecordOperationMetrics(string operationName, TimeSpan duration, bool success);
    /// <summary>
    /// Gets current metrics summary.
    /// </summary>
    public Task<Dictionary<string, object>> GetCurrentMetrics();
}
