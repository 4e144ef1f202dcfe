/*
 * Wraps three user32 window functions behind IWindowsApiService. BringWindowToForeground asks
 * IsIconic whether the window is minimized, restores it with ShowWindow if so, then calls
 * SetForegroundWindow. The ShowWindow wrapper passes the enum's numeric value straight through as
 * the native command, so each ShowWindowCommand value must equal the matching nCmdShow code.
 */
using System.Runtime.InteropServices;

namespace GarveRa.WPF.Services
{
    /// <summary>
    /// <see cref="IWindowsApiService"/> over the user32 window functions.
    /// </summary>
    public sealed class WindowsApiService : IWindowsApiService
    {
        /// <summary>
        /// Restores a minimized window first, so the window that comes forward is visible.
        /// </summary>
        public void BringWindowToForeground(nint windowHandle)
        {
            if (IsWindowMinimized(windowHandle))
            {
                ShowWindow(windowHandle, ShowWindowCommand.Restore);
            }

            // The Boolean result is discarded, so the method returns the same way whether or not
            // Windows brought the window forward.
            SetForegroundWindow(windowHandle);
        }

        public bool IsWindowMinimized(nint windowHandle) => IsIconic(windowHandle);

        public void ShowWindow(nint windowHandle, ShowWindowCommand command) =>
            NativeShowWindow(windowHandle, (int)command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(nint hWnd);

        /// <summary>
        /// EntryPoint binds this differently named method to user32's ShowWindow, which leaves the
        /// name ShowWindow free for the public wrapper.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeShowWindow(nint hWnd, int nCmdShow);
    }
}
