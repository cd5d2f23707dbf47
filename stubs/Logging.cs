// Stands in for the platform's logging: every logger writes its lines to standard error.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ApplicationSuite.Core.Logging;

namespace ApplicationSuite.Common.Interfaces
{
    public interface ILogger
    {
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(string message);
        void Error(string message);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger();
    }
}

namespace ApplicationSuite.Core.Logging
{
    using ApplicationSuite.Common.Interfaces;

    public class SvLog : ILogger
    {
        private readonly string _name;

        public SvLog(string name)
        {
            _name = name;
        }

        public void Debug(object message) { Write("DEBUG", message); }

        public void DebugFormat(string format, params object[] args) { Write("DEBUG", string.Format(format, args)); }

        public void Info(string message) { Write("INFO", message); }

        public void Error(string message) { Write("ERROR", message); }

        public void TraceCreated(object obj) { Write("TRACE", "Created " + obj.GetType().Name); }

        public void TraceDisposed(object obj) { Write("TRACE", "Disposed " + obj.GetType().Name); }

        private void Write(string level, object message)
        {
            Console.Error.WriteLine("{0} {1}: {2}", level, _name, message);
        }
    }

    public static class SvLogManager
    {
        /// <summary>
        /// The logger is named after the file that asks for it.
        /// </summary>
        public static SvLog GetLogger([CallerFilePath] string callerFile = "")
        {
            return new SvLog(Path.GetFileNameWithoutExtension(callerFile));
        }
    }

    public class LoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger()
        {
            return new SvLog("ApplicationSuite");
        }
    }

    public class NamedLoggerFactory : ILoggerFactory
    {
        private readonly Type _type;

        public NamedLoggerFactory(Type type)
        {
            _type = type;
        }

        public ILogger GetLogger()
        {
            return new SvLog(_type.FullName);
        }
    }

    /// <summary>
    /// Builds one log line: a title followed by key=value pairs.
    /// </summary>
    public class LogBuilder
    {
        private readonly StringBuilder _text;

        private LogBuilder(string title)
        {
            _text = new StringBuilder(title);
        }

        public static LogBuilder StartNew(string title)
        {
            return new LogBuilder(title);
        }

        public LogBuilder KeyValue(string key, object value)
        {
            _text.AppendFormat(" {0}={1}", key, value);
            return this;
        }

        public string End()
        {
            return _text.ToString();
        }

        public override string ToString()
        {
            return End();
        }
    }
}
