/*
 * Finds the newest log file and copies it to the user's Downloads folder. The file name is read
 * from the Serilog File sink settings in configuration, with a fixed default. Files are searched
 * for in a fixed logs folder under local application data, and the most recently written match is
 * chosen. Path lookup failures give an empty string, while the copy rethrows so the caller can
 * report it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GarveRa.WPF.Services
{
    public class LogFileService : ILogFileService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<LogFileService> _logger;

        public LogFileService(IConfiguration configuration, ILogger<LogFileService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Returns the full path of the newest matching log, or an empty string when nothing
        /// matches or an error occurs.
        /// </summary>
        public string GetLogFilePath()
        {
            try
            {
                // Get the configured log file name pattern from appsettings.json
                var fileNamePattern = Path.GetFileName(_configuration.GetSection("Serilog:WriteTo")
                    .GetChildren()
                    .FirstOrDefault(x => x["Name"] == "File")?["Args:path"]);

                // Used when there is no File sink entry or it has no path setting.
                if (string.IsNullOrEmpty(fileNamePattern))
                {
                    fileNamePattern = "telrenor.txt";
                }

                // Get the actual log file path - look for files that match the pattern
                var logsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GarveRa",
                    "logs"
                );

                // Created so the lookup below finds an empty folder rather than a missing one.
                if (!Directory.Exists(logsDirectory))
                {
                    Directory.CreateDirectory(logsDirectory);
                }

                // Find the actual log file that exists
                return FindActualLogFile(logsDirectory, fileNamePattern);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting log file path");
                return string.Empty;
            }
        }

        /// <summary>
        /// Searches for name variants because the sink can insert text between the base name and
        /// the extension.
        /// </summary>
        private string FindActualLogFile(string logsDirectory, string fileNamePattern)
        {
            try
            {
                var fileName = Path.GetFileName(fileNamePattern);
                var directory = Path.GetDirectoryName(fileNamePattern);
                var searchDirectory = logsDirectory;

                // If pattern includes a subdirectory, search there too
                if (!string.IsNullOrEmpty(directory))
                {
                    // A relative folder in the pattern is looked up under the logs folder.
                    searchDirectory = Path.Combine(logsDirectory, directory);
                }

                if (!Directory.Exists(searchDirectory))
                {
                    _logger.LogWarning("Log directory does not exist: {SearchDirectory}", searchDirectory);
                    return string.Empty;
                }

                // Extract base name without extension for pattern matching
                var baseFileName = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);

                // Look for files matching the pattern (e.g., "telrenor20250101.txt")
                var searchPattern = baseFileName + "*" + extension;
                // Newest last-write time comes first; ties keep no guaranteed order.
                var matchingFiles = Directory.GetFiles(searchDirectory, searchPattern)
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToArray();

                if (matchingFiles.Length > 0)
                {
                    var latestFile = matchingFiles[0];
                    _logger.LogDebug("Found log file: {LogFile}", latestFile);
                    return latestFile;
                }

                _logger.LogWarning(
                    "No log files found matching pattern: {SearchPattern} in directory: {SearchDirectory}",
                    searchPattern, 
                    searchDirectory
                );
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error finding actual log file in directory: {LogsDirectory} with pattern: {FileNamePattern}",
                    logsDirectory, 
                    fileNamePattern
                );
                return string.Empty;
            }
        }

        /// <summary>
        /// Throws when no log is found or the copy fails, after logging; returns the path of the
        /// new copy.
        /// </summary>
        public string CopyLogToDownloadsFolder()
        {
            try
            {
                var logFilePath = GetLogFilePath();
                
                if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
                {
                    _logger.LogWarning("Log file not found at path: {LogPath}", logFilePath);
                    // Raised inside the try, so it is logged again below before it reaches the
                    // caller.
                    throw new FileNotFoundException($"Log file not found at: {logFilePath}");
                }

                // Get Downloads folder
                var downloadsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads"
                );

                // Generate destination file name - always append timestamp since we're copying a live log file
                var originalFileName = Path.GetFileNameWithoutExtension(logFilePath);
                var extension = Path.GetExtension(logFilePath);
                // Uses local time to the second, so two copies made within the same second share a
                // name and the later one overwrites the earlier.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var destinationFileName = $"{originalFileName}_{timestamp}{extension}";

                var destinationPath = Path.Combine(downloadsPath, destinationFileName);

                // Copy the file
                File.Copy(logFilePath, destinationPath, true);

                _logger.LogInformation("Log file copied to Downloads folder: {DestinationPath}", destinationPath);

                return destinationPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error copying log file to Downloads folder");
                // Rethrown so the caller can show the error; callers get no empty-string fallback
                // here.
                throw;
            }
        }
    }
} 
