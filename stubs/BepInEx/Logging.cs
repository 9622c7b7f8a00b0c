/*
 * Replacement for BepInEx's logging (BepInEx is not here): a named log source that writes each
 * line to the console and appends it to BepInEx/LogOutput.log, and raises LogEvent for listeners.
 */
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>How serious a log line is.</summary>
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16 }

    /// <summary>A log source: each line is "[Level  :    Source] text".</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>Raised for each line with its level and the data's text.</summary>
        public event Action<LogLevel, string> LogEvent;

        /// <summary>Writes the line to the console and the log file, then raises LogEvent.</summary>
        public void Log(LogLevel level, object data)
        {
            var text = data?.ToString() ?? "";
            var line = $"[{level,-7}:{SourceName,10}] {text}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogPath));
                    File.AppendAllText(Paths.LogPath, line + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            LogEvent?.Invoke(level, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
