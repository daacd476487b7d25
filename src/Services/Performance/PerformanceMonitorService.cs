using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Solraro.App.Services.Performance;

/// <summary>
/// Measures CPU and RAM use of the system and of this process. CPU percentages are averages
/// since the previous call (the first call measures since the service was created).
/// </summary>
public sealed class PerformanceMonitorService : IDisposable
{
    private readonly object _lock = new();
    private readonly Process _process = Process.GetCurrentProcess();
    /// <summary>
    /// Cumulative system times from GetSystemTimes; only the differences between two calls are
    /// used.
    /// </summary>
    private ulong _lastIdle, _lastKernel, _lastUser;
    private TimeSpan _lastProcessCpu;
    private DateTime _lastSampleUtc;
    private bool _disposed;

    public PerformanceMonitorService()
    {
        ReadSystemTimes(out var idle, out var kernel, out var user);
        _lastIdle = idle;
        _lastKernel = kernel;
        _lastUser = user;
        _lastProcessCpu = _process.TotalProcessorTime;
        _lastSampleUtc = DateTime.UtcNow;
    }

    public PerformanceSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            var cores = Environment.ProcessorCount;
            double systemCpu = 0, processCpu = 0;

            // After Dispose both CPU values report 0 and the stored baselines stay as they were.
            if (!_disposed && ReadSystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time includes idle time.
                var idleDelta = idle - _lastIdle;
                // Busy share = (total - idle) / total. For example, kernel 600, user 200 and idle
                // 500 ticks give 100 * 300 / 800 = 37.5 %.
                var totalDelta = (kernel - _lastKernel) + (user - _lastUser);
                // Two calls within one timer tick give a zero delta; the value stays 0 instead of
                // dividing by zero.
                if (totalDelta > 0)
                    systemCpu = Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
                _lastIdle = idle;
                _lastKernel = kernel;
                _lastUser = user;
            }

            if (!_disposed)
            {
                _process.Refresh();
                var now = DateTime.UtcNow;
                var cpu = _process.TotalProcessorTime;
                // Wall time is multiplied by the core count so 100 % means every core is busy: 400
                // ms of CPU over 100 ms on 8 cores gives 400 / 800 = 50 %.
                var wallMs = (now - _lastSampleUtc).TotalMilliseconds * cores;
                if (wallMs > 0)
                    processCpu = Math.Clamp(100.0 * (cpu - _lastProcessCpu).TotalMilliseconds / wallMs, 0, 100);
                _lastProcessCpu = cpu;
                _lastSampleUtc = now;
            }

            ulong totalPhys = 0;
            double systemRam = 0;
            // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
            var mem = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (GlobalMemoryStatusEx(ref mem))
            {
                totalPhys = mem.ullTotalPhys;
                // dwMemoryLoad is already a percentage from 0 to 100.
                systemRam = mem.dwMemoryLoad;
            }

            // Working set as a share of physical RAM; 0 when the memory query failed.
            double processRam = totalPhys > 0 ? 100.0 * _process.WorkingSet64 / totalPhys : 0;

            return new PerformanceSnapshot
            {
                CpuCoreCount = cores,
                SystemCpuPercent = systemCpu,
                SolraroCpuPercent = processCpu,
                TotalRamGb = (int)(totalPhys / (1024UL * 1024 * 1024)),
                SystemRamPercent = systemRam,
                SolraroRamPercent = processRam
            };
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _process.Dispose();
        }
    }

    private static bool ReadSystemTimes(out ulong idle, out ulong kernel, out ulong user)
    {
        if (GetSystemTimes(out long i, out long k, out long u))
        {
            idle = (ulong)i;
            kernel = (ulong)k;
            user = (ulong)u;
            return true;
        }

        idle = kernel = user = 0;
        return false;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

    /// <summary>
    /// Field order and sizes must match the native MEMORYSTATUSEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);
}
