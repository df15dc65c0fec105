// Stand-in for BepInEx 5 (BepInEx.dll): the logging vocabulary. LogLevel, ILogSource, ILogListener
// and LogEventArgs, whose ToString is the line written to LogOutput.log and the console.
using System;

namespace BepInEx.Logging
{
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

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        // BepInEx's line: level left-aligned in 7, source right-aligned in 10.
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";

        public string ToStringLine() => ToString() + Environment.NewLine;
    }
}
