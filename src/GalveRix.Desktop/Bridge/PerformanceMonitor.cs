using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// What the app costs the machine: the processor time of this process and of the web view's
/// own processes (renderer, GPU process, the rest) since the previous sample, their memory,
/// and the GPU use Windows counts for them.
/// </summary>
public sealed class PerformanceMonitor
{
    /// <summary>
    /// Bytes per mebibyte; every memory figure is divided by it.
    /// </summary>
    private const double MB = 1024.0 * 1024.0;

    private readonly object _gate = new();
    private readonly Dictionary<int, TimeSpan> _lastCpu = new();
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
    private DateTime _lastSample;
    private HybridWebView? _webView;

    public void Attach(HybridWebView webView) => _webView = webView;

    /// <summary>One sample. The first one has no previous to measure against, so its CPU is 0.</summary>
    public async Task<PerformanceStats> SampleAsync()
    {
        // The web view's processes are asked for where the web view lives, on the UI thread.
        var processes = (_webView?.Handler?.PlatformView as WebView2)?.CoreWebView2?.Environment
            .GetProcessInfos().Select(p => (p.ProcessId, p.Kind)).ToArray() ?? [];
        // Reading processes and counters is done off the UI thread. Only the process listing above
        // needs that thread.
        return await Task.Run(() => Sample(processes));
    }

    private PerformanceStats Sample((int Id, CoreWebView2ProcessKind Kind)[] web)
    {
        // _lastCpu, _lastSample and the counters are shared between samples, so overlapping calls
        // are serialised.
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // A zero wall time makes every percent 0 below, which covers the first sample.
            var wall = _lastSample == default ? TimeSpan.Zero : now - _lastSample;
            _lastSample = now;
            var cores = Environment.ProcessorCount;

            double host = 0, renderer = 0, gpuProcess = 0, other = 0, workingSet = 0;
            var counted = 0;
            var seen = new Dictionary<int, TimeSpan>();
            // The host is dropped from the web view's list and put first, so it is counted once,
            // always as host.
            foreach (var (id, kind) in web.Where(p => p.Id != Environment.ProcessId)
                .Prepend((Environment.ProcessId, CoreWebView2ProcessKind.Browser)))
            {
                try
                {
                    using var process = Process.GetProcessById(id);
                    var cpu = process.TotalProcessorTime;
                    seen[id] = cpu;
                    workingSet += process.WorkingSet64 / MB;
                    counted++;
                    // Example: 2000 ms of CPU over 1000 ms of wall time on 4 cores is
                    // 2000/1000/4*100 = 50 %. A negative difference is clamped to 0.
                    var percent = wall > TimeSpan.Zero && _lastCpu.TryGetValue(id, out var before)
                        ? Math.Max(0, (cpu - before).TotalMilliseconds / wall.TotalMilliseconds / cores * 100)
                        : 0;
                    if (id == Environment.ProcessId) host += percent;
                    else if (kind == CoreWebView2ProcessKind.Renderer) renderer += percent;
                    else if (kind == CoreWebView2ProcessKind.Gpu) gpuProcess += percent;
                    else other += percent;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Gone between the listing and now, or not ours to read.
                }
            }
            // Only processes read this time keep a baseline, so one that drops out and returns
            // starts again at 0.
            _lastCpu.Clear();
            foreach (var (id, cpu) in seen) _lastCpu[id] = cpu;

            var (gpu, dedicated, shared) = Gpu(seen.Keys.ToHashSet());
            return new PerformanceStats(host + renderer + gpuProcess + other, host, renderer, gpuProcess, other,
                gpu, dedicated, shared, workingSet, counted, cores);
        }
    }

    /// <summary>
    /// The busiest GPU engine type summed over the processes, as Task Manager shows it, and their
    /// GPU memory; nulls where the machine has no such counters.
    /// </summary>
    private (double? Percent, double? DedicatedMB, double? SharedMB) Gpu(HashSet<int> processes)
    {
        try
        {
            // Instances are named pid_<id>_luid_…, the engine's ending in engtype_<type>.
            bool Ours(string instance) =>
                instance.Split('_') is ["pid", var id, ..] && int.TryParse(id, out var pid) && processes.Contains(pid);

            var engines = new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(Ours).ToArray();
            var memory = new PerformanceCounterCategory("GPU Process Memory").GetInstanceNames().Where(Ours).ToArray();

            // Counters of processes that are gone are let go.
            var live = engines.Concat(memory).ToHashSet();
            // Keys are category|counter|instance; a counter whose instance is no longer listed is
            // disposed.
            foreach (var stale in _gpuCounters.Keys.Where(k => !live.Contains(k.Split('|')[2])).ToArray())
            {
                _gpuCounters[stale].Dispose();
                _gpuCounters.Remove(stale);
            }

            var byType = new Dictionary<string, double>();
            foreach (var instance in engines)
            {
                var at = instance.LastIndexOf("engtype_", StringComparison.Ordinal);
                var type = at < 0 ? instance : instance[at..];
                // Each engine type's use is summed over the processes, and the busiest type is
                // what gets reported.
                byType[type] = byType.GetValueOrDefault(type) + Counter("GPU Engine", "Utilization Percentage", instance).NextValue();
            }

            double dedicated = 0, shared = 0;
            foreach (var instance in memory)
            {
                dedicated += Counter("GPU Process Memory", "Dedicated Usage", instance).NextValue() / MB;
                shared += Counter("GPU Process Memory", "Shared Usage", instance).NextValue() / MB;
            }
            // Capped at 100. No engines gives 0, not null.
            return (Math.Min(100, byType.Values.DefaultIfEmpty(0).Max()), dedicated, shared);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            return (null, null, null);
        }
    }

    // A rate counter needs the previous reading, so each one is kept between samples.
    private PerformanceCounter Counter(string category, string counter, string instance)
    {
        var key = category + "|" + counter + "|" + instance;
        if (!_gpuCounters.TryGetValue(key, out var found))
            _gpuCounters[key] = found = new PerformanceCounter(category, counter, instance, readOnly: true);
        return found;
    }
}
