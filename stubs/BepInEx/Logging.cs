/*
 * Stand-in for the BepInEx plug-in loader (logging), written for this project. Every
 * ManualLogSource hands its messages to all listeners in Logger.Listeners as
 * "[Level  :Source] message" lines; the host adds a ConsoleLogListener, a DiskLogListener or its
 * own ILogListener there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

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

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(ManualLogSource source, LogLevel level, object data)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            var e = new LogEventArgs(data, level, source);
            foreach (var l in listeners)
            {
                try { l.LogEvent(source, e); }
                catch { }
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level reaches the console here, while BepInEx's console listener drops levels
        /// outside its configured displayed level.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>
    /// Writes log lines to BepInEx/fileName, replacing an older file. The writer flushes every two
    /// seconds, on LogWriter.Flush and on Dispose.
    /// </summary>
    public class DiskLogListener : ILogListener
    {
        public TextWriter LogWriter { get; protected set; }
        readonly Timer _flushTimer;

        public DiskLogListener(string fileName)
        {
            string path = Path.Combine(Paths.BepInExRootPath, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            LogWriter = TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)));
            _flushTimer = new Timer(_ => Flush(), null, 2000, 2000);
        }

        /// <summary>
        /// Every level is written here, while BepInEx's DiskLogListener keeps only the levels given
        /// as its displayed level.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => LogWriter?.WriteLine(eventArgs.ToString());

        void Flush()
        {
            try { LogWriter?.Flush(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _flushTimer.Dispose();
            Flush();
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
