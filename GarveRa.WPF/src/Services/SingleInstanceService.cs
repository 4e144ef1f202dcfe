/*
 * Decides at startup whether this process is the first instance by creating a named mutex with
 * initial ownership; only the creator owns it. A later instance can call
 * BringExistingInstanceToForeground to focus the running one's main window. Dispose releases
 * ownership, if held, and closes the handle.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.Services;

/// <summary>
/// Holds a per-user named mutex while the first instance runs; a later launch finds it taken and
/// brings the running instance's main window forward instead.
/// </summary>
public sealed class SingleInstanceService : ISingleInstanceService
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current session.
    /// </summary>
    private const string MutexName = @"Local\GarveRa.SingleInstance";

    private readonly IWindowsApiService _windowsApiService;
    private readonly ILogger<SingleInstanceService> _logger;
    private Mutex? _mutex;
    private bool _ownsMutex;

    public SingleInstanceService(IWindowsApiService windowsApiService, ILogger<SingleInstanceService> logger)
    {
        _windowsApiService = windowsApiService;
        _logger = logger;
    }

    public bool IsSingleInstance()
    {
        if (_mutex is not null)
        {
            return _ownsMutex;
        }

        // With initiallyOwned true, ownership is granted only when the mutex is new; an existing
        // one still yields a handle, kept until Dispose.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            _logger.LogInformation("Another GarveRa instance is already running.");
        }

        return _ownsMutex;
    }

    public void BringExistingInstanceToForeground()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                using (process)
                {
                    // Skips this process and ones without a main window; the first remaining match
                    // is focused and the loop ends.
                    if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero)
                    {
                        continue;
                    }

                    _windowsApiService.BringWindowToForeground(process.MainWindowHandle);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not bring the running GarveRa instance to the foreground.");
        }
    }

    public void Dispose()
    {
        if (_mutex is null)
        {
            return;
        }

        // ReleaseMutex throws when the calling thread does not own the mutex, so a non-owner only
        // closes its handle.
        if (_ownsMutex)
        {
            _mutex.ReleaseMutex();
            _ownsMutex = false;
        }

        _mutex.Dispose();
        _mutex = null;
    }
}
