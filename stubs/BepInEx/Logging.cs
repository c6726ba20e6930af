// Stand-in for BepInEx's logging (BepInEx.Logging): a plain replacement so the plugin runs here.
// Each line goes to the console and to Logger.Lines, where the host and the tests read the log.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public static class Logger
{
    public static readonly List<string> Lines = new List<string>();

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        Console.WriteLine(line);
        Logger.Lines.Add(line);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
