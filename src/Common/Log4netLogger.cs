using System;
using System.Linq;
using log4net;
using log4net.Appender;

namespace Ixtelin.Emily.Common
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
    }

    /// <summary>
    /// ILogger over log4net; the application configures log4net, this class only writes to it.
    /// </summary>
    public class Log4netLogger : ILogger
    {
        private readonly ILog _log;

        public Log4netLogger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public void Debug(string format, params object[] args)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(format_(format, args));
        }

        public void Debug(Exception exception, string format, params object[] args)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(format_(format, args), exception);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            if (_log.IsErrorEnabled)
                _log.Error(format_(format, args), exception);
        }

        /// <summary>
        /// The file written by the first file appender of the configured repository, or an empty
        /// string when there is none.
        /// </summary>
        public static string LogFileName()
        {
            FileAppender appender = LogManager.GetRepository(typeof(Log4netLogger).Assembly)
                .GetAppenders().OfType<FileAppender>().FirstOrDefault();
            return (appender == null) ? string.Empty : appender.File;
        }

        // A message logged as it is, such as WriteLogEntry's, may hold braces of its own.
        private static string format_(string format, object[] args)
        {
            return (args == null || args.Length == 0) ? format : string.Format(format, args);
        }
    }
}
