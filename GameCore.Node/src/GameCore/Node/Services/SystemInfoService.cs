/*
 * Collects the host's CPU load, memory use and disk space into one SystemMetricsDto. On Windows it
 * runs wmic and reads its "Key=value" lines; on any other OS it reads /proc/stat and
 * /proc/meminfo. Linux CPU usage is the change between two successive calls, kept in instance
 * fields, so the first call yields 0 and the same instance must be reused to get real figures.
 * Most failures are caught and reported as 0 or an empty disk list instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GameCore.Shared.DTOs;
using Microsoft.Extensions.Logging;

namespace GameCore.Node.Services;

public class SystemInfoService
{
    private readonly Microsoft.Extensions.Logging.ILogger<SystemInfoService> _logger;
    
    private DateTime _lastCpuCheck = DateTime.MinValue;
    /// <summary>
    /// These four fields hold the previous /proc/stat sample; a nonzero idle value is what marks
    /// that a previous sample exists.
    /// </summary>
    private long _lastSystemUserTime;
    private long _lastSystemNiceTime;
    private long _lastSystemSystemTime;
    private long _lastSystemIdleTime;

    public SystemInfoService(Microsoft.Extensions.Logging.ILogger<SystemInfoService> logger)
    {
        _logger = logger;
    }

    public async Task<SystemMetricsDto> GetMetricsAsync(string targetPath)
    {
        // The awaits run one after another, and GetUsedMemoryAsync reads the total again itself,
        // so used and total come from separate reads and may not match exactly.
        return new SystemMetricsDto
        {
            CpuUsagePercent = await GetCpuUsageAsync(),
            MemoryUsedBytes = await GetUsedMemoryAsync(),
            MemoryTotalBytes = await GetTotalMemoryAsync(),
            Disks = GetDiskInfo(targetPath)
        };
    }

    private async Task<double> GetCpuUsageAsync()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return await GetWindowsCpuUsage();
            }
            else
            {
                // Any non-Windows platform takes this path; if /proc/stat is missing, that method
                // swallows the error and returns 0.
                return await GetLinuxCpuUsage();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting CPU usage");
            return 0;
        }
    }

    private async Task<double> GetWindowsCpuUsage()
    {
        // wmic cpu get loadpercentage /value
        // Output:
        // LoadPercentage=12
        try
        {
            var output = await RunCommandAsync("wmic", "cpu get loadpercentage /value");
            foreach (var line in output.Split('\n'))
            {
                // Trim strips the trailing carriage return wmic emits, so "LoadPercentage=12\r"
                // yields "12" and returns 12.
                if (line.Trim().StartsWith("LoadPercentage=") && 
                    double.TryParse(line.Trim().Substring("LoadPercentage=".Length), out var usage))
                {
                    return usage;
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error getting CPU usage"); }
        
        return 0;
    }

    private async Task<double> GetLinuxCpuUsage()
    {
        try
        {
            var lines = await File.ReadAllLinesAsync("/proc/stat");
            foreach (var line in lines)
            {
                // The trailing space matches only the aggregate line, not per-core lines such as
                // "cpu0".
                if (line.StartsWith("cpu "))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // cpu  user nice system idle iowait irq softirq steal guest guest_nice
                    if (parts.Length >= 5)
                    {
                        long user = long.Parse(parts[1]);
                        long nice = long.Parse(parts[2]);
                        long system = long.Parse(parts[3]);
                        long idle = long.Parse(parts[4]);
                        
                        // Only the first four counters are summed, so iowait, irq and the later
                        // fields are left out of both totals.
                        long total = user + nice + system + idle;
                        long work = user + nice + system;
                        
                        double usage = 0;
                        // /proc/stat gives cumulative ticks since boot, so compute the delta against the previous sample.
                        if (_lastSystemIdleTime > 0)
                        {
                            // Example: previous work 1000 and idle 3000, now work 1100 and idle
                            // 3300; totalDiff is 400, workDiff is 100, giving 25%.
                            long totalDiff = total - (_lastSystemUserTime + _lastSystemNiceTime + _lastSystemSystemTime + _lastSystemIdleTime);
                            long workDiff = work - (_lastSystemUserTime + _lastSystemNiceTime + _lastSystemSystemTime);
                            // Two calls within the same clock tick give totalDiff 0, and usage
                            // stays 0 instead of dividing by zero.
                            if (totalDiff > 0)
                            {
                                usage = ((double)workDiff / totalDiff) * 100.0;
                            }
                        }
                        
                        // The sample is stored even on the first call, so the next call has a
                        // baseline.
                        _lastSystemUserTime = user;
                        _lastSystemNiceTime = nice;
                        _lastSystemSystemTime = system;
                        _lastSystemIdleTime = idle;
                        
                        // Result is rounded to one decimal place, e.g. 24.96 becomes 25.0.
                        return Math.Round(usage, 1);
                    }
                }
            }
        }
        catch { }

        return 0;
    }

    private async Task<long> GetUsedMemoryAsync()
    {
        var total = await GetTotalMemoryAsync();
        var free = await GetFreeMemoryAsync();
        return total - free;
    }

    private async Task<long> GetTotalMemoryAsync()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return await GetWindowsTotalMemory();
        }
        else
        {
            return GetLinuxTotalMemory();
        }
    }

    private async Task<long> GetFreeMemoryAsync()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return await GetWindowsFreeMemory();
        }
        else
        {
            return GetLinuxFreeMemory();
        }
    }

    private async Task<long> GetWindowsTotalMemory()
    {
        // wmic OS get TotalVisibleMemorySize /Value
        try
        {
            var output = await RunCommandAsync("wmic", "OS get TotalVisibleMemorySize /Value");
            // wmic reports this value in kilobytes, hence the multiplication by 1024.
            return ParseWmicValue(output, "TotalVisibleMemorySize") * 1024; // KB to Bytes
        }
        catch { return 0; }
    }

    private async Task<long> GetWindowsFreeMemory()
    {
        // wmic OS get FreePhysicalMemory /Value
        try 
        {
            var output = await RunCommandAsync("wmic", "OS get FreePhysicalMemory /Value");
            return ParseWmicValue(output, "FreePhysicalMemory") * 1024;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns the first line's value whose trimmed text starts with the key plus "="; 0 if none
    /// matches or the number won't parse.
    /// </summary>
    private long ParseWmicValue(string output, string key)
    {
        foreach (var line in output.Split('\n'))
        {
            if (line.Trim().StartsWith(key + "=") && 
                long.TryParse(line.Trim().Substring((key + "=").Length), out var val))
            {
                return val;
            }
        }
        return 0;
    }

    private long GetLinuxTotalMemory()
    {
        try
        {
            // /proc/meminfo reports kilobytes, so the value is scaled to bytes.
            return ParseMemInfo("MemTotal:") * 1024;
        }
        catch { return 0; }
    }

    private long GetLinuxFreeMemory()
    {
        try
        {
            // MemAvailable is better than MemFree because it accounts for cached memory
            return ParseMemInfo("MemAvailable:") * 1024; 
        }
        catch { return 0; }
    }

    /// <summary>
    /// The key passed in includes the colon, so "MemTotal:" cannot match a longer name that merely
    /// shares the prefix. Returns 0 when the file is absent or no line parses.
    /// </summary>
    private long ParseMemInfo(string key)
    {
        if (!File.Exists("/proc/meminfo")) return 0;
        
        var lines = File.ReadLines("/proc/meminfo");
        foreach (var line in lines)
        {
            if (line.StartsWith(key))
            {
                // "MemTotal:       16406344 kB" splits into "MemTotal:", "16406344" and "kB", so
                // the number is at index 1.
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // MemTotal:       16406344 kB
                if (parts.Length >= 2 && long.TryParse(parts[1], out var val))
                {
                    return val;
                }
            }
        }
        return 0;
    }

    private System.Collections.Generic.List<DiskInfoDto> GetDiskInfo(string targetPath)
    {
        var disks = new System.Collections.Generic.List<DiskInfoDto>();
        
        try
        {
            // A relative path is resolved against the current directory before its root, such as
            // "C:\" or "/", is taken.
            var fullPath = Path.GetFullPath(targetPath);
            var rootPath = Path.GetPathRoot(fullPath);
            
            if (string.IsNullOrEmpty(rootPath))
            {
                return disks;
            }

            var drive = new DriveInfo(rootPath);
            
            // Drives that aren't ready or report zero size are left out, so the list holds at most
            // one entry.
            if (drive.IsReady && drive.TotalSize > 0)
            {
                disks.Add(new DiskInfoDto
                {
                    Name = drive.Name,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.AvailableFreeSpace
                });
            }
        }
        catch (Exception ex)
        {
            // Any error while reading the drive is logged as a warning, and the empty list is
            // returned.
            _logger.LogWarning(ex, "Failed to get target drive info for path {Path}", targetPath);
        }
        
        return disks;
    }

    private async Task<string> RunCommandAsync(string command, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo);
        // When no process starts, the empty string makes the callers' parsers return 0.
        if (process == null) return string.Empty;

        // Standard output is read to the end before waiting for exit, so the child cannot stall on
        // a full output pipe while this method waits for it.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }
}
