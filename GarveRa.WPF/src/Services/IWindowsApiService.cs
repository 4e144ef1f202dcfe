namespace GarveRa.WPF.Services
{
    /// <summary>
    /// Provides abstraction over Windows API calls to enable testing and reduce reliance on global handlers
    /// </summary>
    public interface IWindowsApiService
    {
        /// <summary>
        /// Brings the specified window to the foreground
        /// </summary>
        /// <param name="windowHandle">Handle to the window to bring to foreground</param>
        void BringWindowToForeground(nint windowHandle);

        /// <summary>
        /// Checks if the specified window is minimized
        /// </summary>
        /// <param name="windowHandle">Handle to the window to check</param>
        /// <returns>True if the window is minimized, false otherwise</returns>
        bool IsWindowMinimized(nint windowHandle);

        /// <summary>
        /// Shows the specified window
        /// </summary>
        /// <param name="windowHandle">Handle to the window to show</param>
        /// <param name="command">Command indicating how to show the window</param>
        void ShowWindow(nint windowHandle, ShowWindowCommand command);
    }

    /// <summary>
    /// Commands for showing windows
    /// </summary>
    public enum ShowWindowCommand
    {
        /// <summary>
        /// Values match the Win32 ShowWindow nCmdShow constants and are passed straight through, so
        /// they must not be renumbered.
        /// </summary>
        Hide = 0,
        ShowNormal = 1,
        ShowMinimized = 2,
        ShowMaximized = 3,
        ShowNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActive = 7,
        ShowNA = 8,
        /// <summary>
        /// Restore is the command that brings back a minimized window to its previous size and
        /// position.
        /// </summary>
        Restore = 9,
        ShowDefault = 10,
        ForceMinimize = 11
    }
}
