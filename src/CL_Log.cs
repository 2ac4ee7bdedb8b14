/*
 * Turns JSON-lines log files into LogEntry objects for the viewer window. LogLoader.DiscoverFiles
 * fills AvailableFiles from the Logs folder of every sibling of the given mod folder.
 * LoadFileAsync then reads one chosen file on a thread-pool thread and passes each line to
 * LogEntry.Parse, which pulls fields out with a hand-written string scanner. When the file is
 * done, the finished list is swapped into LoadedEntries as a whole, not filled in place. The
 * static loading flag, status text and progress are written by that worker thread and read by the
 * UI on each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Verse;

namespace BreakRecorderViewer
{
    /// <summary>
    /// Parse maps several spellings onto these four values; any severity text it does not recognise
    /// stays Info.
    /// </summary>
    public enum LogSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// One parsed log line; every field has a usable default even when the line is not JSON at all.
    /// </summary>
    public class LogEntry
    {
        public string? RawJson { get; set; }
        public DateTime Timestamp { get; set; }
        public LogSeverity Severity { get; set; }
        public string? Message { get; set; }
        public string? StackTrace { get; set; }
        public string? Category { get; set; }
        public string? SourceMod { get; set; }

        // Visual state properties
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Safely parses a single JSONL line without compilation-blocking dependencies.
        /// </summary>
        public static LogEntry? Parse(string jsonLine)
        {
            if (string.IsNullOrEmpty(jsonLine)) return null;

            // Defaults make a non-JSON line still show up: its whole text becomes the message,
            // stamped with the time of parsing.
            var entry = new LogEntry
            {
                RawJson = jsonLine,
                Timestamp = DateTime.Now,
                Severity = LogSeverity.Info,
                Message = jsonLine,
                StackTrace = "",
                Category = "General"
            };

            // Any exception from here on is swallowed, so fields not yet assigned keep their
            // defaults and the entry is still returned.
            try
            {
                // Helper method to extract and clean values from JSON without requiring JSON.NET library references
                entry.Message = ExtractJsonValue(jsonLine, "Message") ?? ExtractJsonValue(jsonLine, "message") ?? jsonLine;
                // A missing key yields null and falls through to the next spelling, ending at an
                // empty trace.
                entry.StackTrace = ExtractJsonValue(jsonLine, "StackTrace") ?? ExtractJsonValue(jsonLine, "stackTrace") ?? ExtractJsonValue(jsonLine, "CallStack") ?? "";
                entry.Category = ExtractJsonValue(jsonLine, "Category") ?? ExtractJsonValue(jsonLine, "category") ?? "General";
                entry.SourceMod = ExtractJsonValue(jsonLine, "SourceMod") ?? ExtractJsonValue(jsonLine, "sourceMod") ?? "";
                
                // Example: "Severity":"RedLog" maps to Error and "Exception" to Critical, while
                // "Fatal" or a bare number matches nothing and leaves Info.
                string sevStr = ExtractJsonValue(jsonLine, "Severity") ?? ExtractJsonValue(jsonLine, "severity") ?? "Info";
                if (sevStr.Equals("Error", StringComparison.OrdinalIgnoreCase) || sevStr.Equals("RedLog", StringComparison.OrdinalIgnoreCase))
                {
                    entry.Severity = LogSeverity.Error;
                }
                else if (sevStr.Equals("Warning", StringComparison.OrdinalIgnoreCase) || sevStr.Equals("YellowLog", StringComparison.OrdinalIgnoreCase))
                {
                    entry.Severity = LogSeverity.Warning;
                }
                else if (sevStr.Equals("Critical", StringComparison.OrdinalIgnoreCase) || sevStr.Equals("Exception", StringComparison.OrdinalIgnoreCase))
                {
                    entry.Severity = LogSeverity.Critical;
                }

                string timeStr = ExtractJsonValue(jsonLine, "Timestamp") ?? ExtractJsonValue(jsonLine, "timestamp") ?? "";
                // An absent or unparseable timestamp keeps DateTime.Now from the defaults, so such
                // entries show the load time.
                if (DateTime.TryParse(timeStr, out DateTime parsedTime))
                {
                    entry.Timestamp = parsedTime;
                }
            }
            catch { }

            return entry;
        }

        /// <summary>
        /// Returns the raw text after the first occurrence of "key": in the line, or null when the
        /// key is absent, the line ends right after it, or the value is the literal null.
        /// </summary>
        private static string? ExtractJsonValue(string json, string key)
        {
            // The colon must follow the closing quote directly; a key written as "Message" : with
            // a space before the colon is not found.
            string keyPattern = $"\"{key}\":";
            // The search ignores case, so the capitalised and lower-case lookups in Parse find the
            // same first match.
            int keyIdx = json.IndexOf(keyPattern, StringComparison.OrdinalIgnoreCase);
            if (keyIdx == -1) return null;

            int startIdx = keyIdx + keyPattern.Length;
            while (startIdx < json.Length && char.IsWhiteSpace(json[startIdx])) startIdx++;

            if (startIdx >= json.Length) return null;

            // A quoted value is unescaped up to the next unescaped quote; anything else is read as
            // a bare token.
            if (json[startIdx] == '"')
            {
                // String value extraction
                startIdx++;
                // If no closing quote is found, everything up to the end of the line is returned.
                int endIdx = startIdx;
                bool escaped = false;
                StringBuilder sb = new StringBuilder();
                while (endIdx < json.Length)
                {
                    char c = json[endIdx];
                    if (escaped)
                    {
                        // Only \n and \t become control characters; any other escaped character is
                        // kept as the character itself, so \" gives " and \\ gives \.
                        if (c == 'n') sb.Append('\n');
                        else if (c == 't') sb.Append('\t');
                        else sb.Append(c);
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else
                    {
                        if (c == '"') break;
                        sb.Append(c);
                    }
                    endIdx++;
                }
                return sb.ToString();
            }
            else
            {
                // Primitive value extraction
                int endIdx = startIdx;
                while (endIdx < json.Length && json[endIdx] != ',' && json[endIdx] != '}' && json[endIdx] != ']') endIdx++;
                // Example: from "Severity": 2} the scan stops at the brace and yields "2";
                // surrounding spaces are trimmed.
                string val = json.Substring(startIdx, endIdx - startIdx).Trim();
                return val.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : val;
            }
        }
    }

    /// <summary>
    /// Represents a discovered log file and its source mod.
    /// </summary>
    public class LogSourceFile
    {
        public string? ModName { get; set; }
        public string? FileName { get; set; }
        public string? FullPath { get; set; }

        public override string ToString() => $"[{ModName}] {FileName}";
    }

    /// <summary>
    /// Handles discovery and asynchronous loading of log files from mods directory.
    /// </summary>
    public static class LogLoader
    {
        /// <summary>
        /// Refilled from scratch by each DiscoverFiles call; the window reads it directly to build
        /// its file menu.
        /// </summary>
        private static readonly List<LogSourceFile> _availableFiles = new List<LogSourceFile>();
        /// <summary>
        /// Replaced with a new list rather than modified, both when a load starts and when it
        /// finishes; readers lock on whichever instance they currently see.
        /// </summary>
        private static List<LogEntry> _loadedEntries = new List<LogEntry>();
        private static bool _isLoading = false;
        private static string _loadingStatus = "";
        private static float _loadingProgress = 0f;

        public static List<LogSourceFile> AvailableFiles => _availableFiles;
        public static List<LogEntry> LoadedEntries => _loadedEntries;
        public static bool IsLoading => _isLoading;
        public static string LoadingStatus => _loadingStatus;
        public static float LoadingProgress => _loadingProgress;

        /// <summary>
        /// Searches the parent of currentModRoot, so every mod folder beside this one, including
        /// this one, is checked for a Logs subfolder holding *.jsonl files.
        /// </summary>
        public static void DiscoverFiles(string currentModRoot)
        {
            // Cleared before the scan, so a failure part-way leaves only the files found before
            // the error.
            _availableFiles.Clear();
            try
            {
                string? parentModsDir = Directory.GetParent(currentModRoot)?.FullName;
                if (string.IsNullOrEmpty(parentModsDir)) return;

                string[] allModDirs = Directory.GetDirectories(parentModsDir);
                foreach (string modDir in allModDirs)
                {
                    string folderName = Path.GetFileName(modDir);
                    string logsDir = Path.Combine(modDir, "Logs");
                    if (Directory.Exists(logsDir))
                    {
                        string[] files = Directory.GetFiles(logsDir, "*.jsonl");
                        foreach (string file in files)
                        {
                            // Example: a folder named Break_Recorder_Core_Logic is shown as "Core
                            // Logic".
                            _availableFiles.Add(new LogSourceFile
                            {
                                ModName = folderName.Replace("Break_Recorder_", "").Replace("_", " "),
                                FileName = Path.GetFileName(file),
                                FullPath = file
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[Break Recorder: Viewer] Error discovering log files: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads one file in the background; while a load is running, further calls return at once
        /// without starting another.
        /// </summary>
        public static void LoadFileAsync(string filePath)
        {
            if (_isLoading) return;
            _isLoading = true;
            _loadingStatus = "Opening file...";
            _loadingProgress = 0f;
            // The old entries are dropped immediately, so the UI shows an empty list from the
            // start of the load.
            _loadedEntries = new List<LogEntry>();

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        _loadingStatus = "File not found.";
                        _isLoading = false;
                        return;
                    }

                    // 1. Calculate total line count quickly to track scanning progress
                    int totalLines = 0;
                    // The first pass only counts lines, giving the denominator for progress and
                    // the list capacity; like the second, it lets another process keep writing.
                    using (var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        while (reader.ReadLine() != null) totalLines++;
                    }

                    // A zero-line file ends the load here with no entries.
                    if (totalLines == 0)
                    {
                        _loadingStatus = "Log file is empty.";
                        _isLoading = false;
                        return;
                    }

                    // 2. Read and parse the file line by line
                    List<LogEntry> tempEntries = new List<LogEntry>(totalLines);
                    // The second pass opens the file with FileShare.ReadWrite so it can be read
                    // while another process still has it open for writing.
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fs))
                    {
                        string? line;
                        int currentLine = 0;
                        while ((line = reader.ReadLine()) != null)
                        {
                            currentLine++;
                            // Parse returns null only for empty lines, so blank lines are skipped
                            // but still counted in currentLine.
                            var entry = LogEntry.Parse(line);
                            if (entry != null)
                            {
                                tempEntries.Add(entry);
                            }

                            if (currentLine % 100 == 0 || currentLine == totalLines)
                            {
                                _loadingProgress = (float)currentLine / totalLines;
                                _loadingStatus = $"Parsing log {currentLine} / {totalLines}...";
                            }
                        }
                    }

                    // Newest entries appear first
                    tempEntries.Reverse();

                    // Locks the list the UI may be reading, then swaps in the finished one whole.
                    lock (_loadedEntries)
                    {
                        _loadedEntries = tempEntries;
                    }

                    _loadingStatus = "Success";
                    // The flag is cleared last so the UI only leaves its loading view once the new
                    // entries are in place.
                    _isLoading = false;
                }
                catch (Exception ex)
                {
                    _loadingStatus = $"Failed: {ex.Message}";
                    _isLoading = false;
                    Log.Error($"[Break Recorder: Viewer] Error reading log file: {ex.Message}");
                }
            });
        }
    }
}
