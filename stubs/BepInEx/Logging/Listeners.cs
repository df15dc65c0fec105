// Stand-in for BepInEx 5 (BepInEx.dll): the two listeners BepInEx installs, DiskLogListener
// (BepInEx/LogOutput.log) and ConsoleLogListener (standard output), and UnityLogSource, which
// forwards the engine's log messages (Application.logMessageReceived) under the source "Unity Log".
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Logging
{
    public class DiskLogListener : ILogListener
    {
        private readonly object writeLock = new object();

        /// <param name="localPath">File name, relative to Paths.BepInExRootPath.</param>
        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.Info, bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            // The file is always opened under exactly this name. When the file is locked, BepInEx
            // 5 retries with a number added to the name.
            FileLocation = Path.Combine(Paths.BepInExRootPath ?? "", localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileLocation)));
            // Others may read the file while it is written; each line is flushed at once.
            var stream = new FileStream(FileLocation, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            LogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public LogLevel DisplayedLogLevel { get; set; }
        public string FileLocation { get; }
        public TextWriter LogWriter { get; private set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0)
                return;
            lock (writeLock)
                LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (writeLock)
            {
                LogWriter?.Dispose();
                LogWriter = null;
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public ConsoleLogListener(LogLevel displayedLogLevel = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info)
        {
            DisplayedLogLevel = displayedLogLevel;
        }

        public LogLevel DisplayedLogLevel { get; set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0)
                return;
            // Text is written plainly to Console.Out. BepInEx writes through its console manager
            // and colours the text by log level.
            Console.Out.Write(eventArgs.ToStringLine());
        }

        public void Dispose() { }
    }

    public class UnityLogSource : ILogSource
    {
        public UnityLogSource()
        {
            Application.logMessageReceived += OnUnityLogMessageReceived;
        }

        public string SourceName { get; } = "Unity Log";
        public event EventHandler<LogEventArgs> LogEvent;

        private void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level;
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    level = LogLevel.Error;
                    break;
                case LogType.Warning:
                    level = LogLevel.Warning;
                    break;
                default:
                    level = LogLevel.Info;
                    break;
            }
            if (type == LogType.Exception)
                message += "\nStack trace:\n" + stackTrace;
            LogEvent?.Invoke(this, new LogEventArgs(message, level, this));
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnUnityLogMessageReceived;
            Logger.Sources.Remove(this);
        }
    }
}
