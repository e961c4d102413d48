/*
 * An entity record mapped to tblPerformanceMetrics, holding one snapshot of process CPU, memory,
 * thread and GC counts plus the result of a database connection check. Its long key comes from
 * Aggregate<long>.
 */
using BuildingBlocks.Core.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CustomSharedLib.Infrastructure.PerformanceMonitoring.Models;

[Table("tblPerformanceMetrics")]
public record PerformanceMetrics:Aggregate<long>
{
    /// <summary>
    /// Limits both the column length and validation to 255 characters; the DB_ErrorMessage field
    /// below allows 500.
    /// </summary>
    [MaxLength(255)]
    public string? Notes { get; set; }
    /// <summary>
    /// No default is set, so it stays DateTime.MinValue unless assigned.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public double CpuUsagePercent { get; set; }
    public long WorkingSetMB { get; set; }
    public long PrivateMemoryMB { get; set; }
    public long TotalMemoryMB { get; set; }
    public double AvailableMemoryMB { get; set; }
    public int ThreadCount { get; set; }
    public int GCGen0Collections { get; set; }
    public int GCGen1Collections { get; set; }
    public int GCGen2Collections { get; set; }
    public long DB_ConnectionTestMs { get; set; }
    public bool DB_IsHealthy { get; set; }
    [MaxLength(500)]
    public string? DB_ErrorMessage { get; set; }
}
