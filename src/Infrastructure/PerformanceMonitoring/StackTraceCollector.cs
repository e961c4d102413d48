using Microsoft.Diagnostics.Runtime;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CustomSharedLib.Infrastructure.PerformanceMonitoring;

/// <summary>
/// Reads all managed threads of this process through ClrMD, unlike DumpCurrentStackTrace, which
/// sees only the calling thread.
/// </summary>
public class StackTraceCollector
{
    private readonly ILogger<StackTraceCollector> _logger;

    public StackTraceCollector(ILogger<StackTraceCollector> logger)
    {
        _logger = logger;
    }

    public void DumpManagedStacks()
    {
        int pid = Environment.ProcessId;
        try
        {
            // ClrMD can't attach to its own process, so it reads a snapshot of it; the stacks are
            // those at the moment of the snapshot.
            using (DataTarget dt = DataTarget.CreateSnapshotAndAttach(pid))
            {
                var clrVersions = dt.ClrVersions;
                // Uses only the first runtime loaded; an empty list throws and ends up in the
                // catch block. The snapshot is of this process, so the DAC beside this process's
                // own runtime is the matching one.
                var dac = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "mscordaccore.dll" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "libmscordaccore.dylib" : "libmscordaccore.so");
                var runtime = clrVersions[0].CreateRuntime(dac, ignoreMismatch: true);

                _logger.LogWarning("======== Managed Thread Stack Traces ========");

                foreach (ClrThread thread in runtime.Threads.Where(t => t.IsAlive))
                {
                    _logger.LogWarning("Thread #{ThreadId} - {ThreadState}", thread.ManagedThreadId, thread.State);

                    foreach (ClrStackFrame frame in thread.EnumerateStackTrace())
                    {
                        // One warning is written per frame, which can produce a lot of log output
                        // with many threads.
                        _logger.LogWarning("   {0}", frame.ToString());
                    }

                    _logger.LogWarning("---------------------------------------------");
                }

                _logger.LogWarning("======== End of Stack Trace Dump ========");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to dump managed stack traces.");
        }
    }
}
