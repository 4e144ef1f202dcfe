namespace GarveRa.WPF.Services
{
    /// <summary>
    /// Provides paths and helpers for application log files.
    /// </summary>
    public interface ILogFileService
    {
        /// <summary>
        /// Full path to the current log file (from <c>Serilog:WriteTo</c> file sink <c>path</c> or default <c>Logs/garvera.log</c>).
        /// </summary>
        string GetLogFilePath();

        /// <summary>
        /// Copies the current log file to the user's Downloads folder (timestamped name), or the
        /// per-user <c>LocalApplicationData\GarveRa\Logs</c> folder if Downloads is missing or not writable.
        /// </summary>
        /// <returns>Full path to the written file.</returns>
        /// <exception cref="FileNotFoundException">The active log file does not exist yet.</exception>
        /// <exception cref="IOException">Disk or share I/O failure.</exception>
        string CopyLogToDownloadsFolder();
    }
}
