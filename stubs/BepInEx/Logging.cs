// A small working replacement for BepInEx 5's logging types (BepInEx.Logging), for this project's
// tests and example: every line goes straight to standard output as "[Level:Source] message".
namespace BepInEx.Logging
{
    /// <summary>How serious a log line is; its name is the level shown in the line.</summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    /// <summary>A named source of log lines, each written to standard output when logged.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>The name shown after the level, e.g. the plug-in's name.</summary>
        public string SourceName { get; }

        /// <summary>Writes "[Level:Source] data" through the current System.Console.Out.</summary>
        public void Log(LogLevel level, object data) =>
            System.Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Hands out log sources.</summary>
    public static class Logger
    {
        /// <summary>A new source whose lines carry the given name.</summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
