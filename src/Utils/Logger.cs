/*
 * Appends timestamped lines to a log file named after the assembly containing this class, inside a
 * fixed directory, through a lazily created shared instance. All the public level methods route to
 * WriteFormattedLog, which writes only WARNING, ERROR and FATAL; any other level gets an empty
 * prefix and nothing is written. WriteLine opens, writes and closes the file under a lock for
 * every line.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;

namespace Utils
{
    public class Logger
    {
        const string DefaultLogsLocation = @"C:\ProgramData\SELVALIX\Ess\Logs";
        private readonly string datetimeFormat;
        private readonly string logFilename;
        private readonly object lockObj = new object();

        [Flags]
        enum LogLevel { TRACE, INFO, DEBUG, WARNING, ERROR, FATAL }

        public static Logger Instance { get { return lazy.Value; } }
        private static readonly Lazy<Logger> lazy = new Lazy<Logger>(() => new Logger());

        public Logger()
        {
            datetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            logFilename = DefaultLogsLocation + @"\" + Assembly.GetExecutingAssembly().GetName().Name + ".log";
            if (!File.Exists(logFilename))
            {
                // append false here creates the file with this first line; exceptions from opening
                // it, such as a missing directory, propagate out of the constructor.
                WriteLine(DateTime.Now.ToString(datetimeFormat) + " " + logFilename + " is created.", false);
            }
        }

        public void Debug(string text)
        {
            WriteFormattedLog(LogLevel.DEBUG, text);
        }
        public void Error(string text)
        {
            WriteFormattedLog(LogLevel.ERROR, text);
        }
        public void Fatal(string text)
        {
            WriteFormattedLog(LogLevel.FATAL, text);
        }
        public void Info(string text)
        {
            WriteFormattedLog(LogLevel.INFO, text);
        }
        public void Trace(string format, params object[] args)
        {
            WriteFormattedLog(LogLevel.TRACE, String.Format(format, args));
        }
        public void Trace(string text)
        {
            WriteFormattedLog(LogLevel.TRACE, text);
        }
        public void Warning(string text)
        {
            WriteFormattedLog(LogLevel.WARNING, text);
        }

        private void WriteFormattedLog(LogLevel level, string text)
        {
            string prefix;
            switch (level)
            {
                case LogLevel.WARNING:
                    prefix = @"[WARNING] ";
                    break;
                case LogLevel.ERROR:
                    prefix = @"[ERROR]   ";
                    break;
                case LogLevel.FATAL:
                    prefix = @"[FATAL]   ";
                    break;
                default:
                    prefix = @"";
                    break;
            }
            if (prefix != "")
            {
                // For example, a warning on managed thread 12 reads as the timestamp, then
                // [0000000C], then [WARNING] and the text.
                prefix = DateTime.Now.ToString(datetimeFormat) + " [" + Thread.CurrentThread.ManagedThreadId.ToString("X8") + "] " + prefix;
                WriteLine(prefix + text, true);
            }
        }

        private void WriteLine(string text, bool append = true)
        {
            try
            {
                // The lock belongs to this instance, so only writes through the same Logger are
                // serialised against each other.
                lock (lockObj)
                {
                    using (StreamWriter writer = new StreamWriter(logFilename, append, Encoding.Default))
                    {
                        // Empty text still opens, and so creates, the file, but writes no line.
                        if (text != "")
                        {
                            writer.WriteLine(text);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        public void TraceException(Exception e, string description = null)
        {
            try
            {
                // Handle runs TraceException on each inner exception and does not rethrow, since
                // the predicate always returns true; failures while logging the inner exceptions
                // are swallowed here. Inner exceptions therefore appear in the log before the
                // aggregate's own lines.
                if (e is AggregateException)
                {
                    ((AggregateException)e).Handle(inner =>
                    {
                        TraceException(inner);
                        return true;
                    });
                }
            }
            catch (Exception)
            {
            }
            if (description != null)
            {
                this.Error(description);
            }
            this.Error(e.GetType().ToString());
            this.Error(e.Message);
            this.Error(e.StackTrace);
        }
    }
}
