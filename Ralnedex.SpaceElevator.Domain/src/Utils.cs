/*
 * Shared helpers for size text, text-to-value conversion, file-name cleanup and debug logging.
 * ConfigureDebugLogging writes log4net output to a file and hands Common.Logging the private
 * adapter below. Each logger that adapter creates forwards its messages to a log4net logger of the
 * same name, so both libraries end up in the one file.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using log4net;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Layout;
    using CommonLogging = Common.Logging;

    public static class Utils
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// For example 1536 gives "1.50 KB"; sizes under 1 KB are shown in whole bytes.
        /// </summary>
        public static string FileSizeToHumanReadableString(long size)
        {
            double value = size;
            int unit = 0;
            // Divides until the value is under 1024 or the largest unit is reached. For example,
            // 1536 becomes 1.5 with unit 1 (KB), and 2^50 stays at 1024.00 TB. Math.Abs lets
            // negative sizes scale too, so -2048 gives "-2.00 KB".
            while (Math.Abs(value) >= 1024 && unit < SizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Unit 0 prints the original long, so 1023 gives "1023 B" with no decimals. The
            // decimal separator follows the current culture.
            return unit == 0 ? string.Format("{0} B", size) : string.Format("{0:0.00} {1}", value, SizeUnits[unit]);
        }

        /// <summary>
        /// Null when the text is absent or cannot be converted to T.
        /// </summary>
        public static T? ToNullable<T>(string text) where T : struct
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                // The invariant culture is used, so "1.5" converts to a double whatever the
                // machine's culture is. Any exception from the converter gives null.
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text.Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string RemoveIllegalPathChars(string name)
        {
            // GetInvalidFileNameChars differs by platform, so the colon and both slashes are added
            // to be removed everywhere; "a:b/c" gives "abc". The name must not be null.
            var illegal = Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\' }).ToArray();
            return new string(name.Where(c => !illegal.Contains(c)).ToArray());
        }

        /// <summary>
        /// Sends log4net and Common.Logging to one debug log in the user's application data folder.
        /// </summary>
        public static void ConfigureDebugLogging(Type loggingType)
        {
            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SpaceElevator", "debug.log");
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            // log4net components built in code must be activated before use; until then, the
            // appender does not open its file.
            layout.ActivateOptions();
            var appender = new FileAppender { File = logFile, AppendToFile = true, Layout = layout };
            appender.ActivateOptions();
            // Adds the appender to the root of the repository that belongs to the caller's
            // assembly.
            BasicConfigurator.Configure(LogManager.GetRepository(loggingType.Assembly), appender);
            CommonLogging.LogManager.Adapter = new Log4NetAdapter();
            // The first line written records where the file is.
            LogManager.GetLogger(loggingType).InfoFormat("Debug logging to {0}", logFile);
        }

        private class Log4NetAdapter : CommonLogging.Simple.AbstractSimpleLoggerFactoryAdapter
        {
            /// <summary>
            /// Common.Logging's own level, date and name output is turned off, because the log4net
            /// layout already writes them.
            /// </summary>
            public Log4NetAdapter() : base(CommonLogging.LogLevel.All, false, false, false, null)
            {
            }

            protected override CommonLogging.ILog CreateLogger(string name, CommonLogging.LogLevel level, bool showLevel,
                bool showDateTime, bool showLogName, string dateTimeFormat)
            {
                return new Log4NetLogger(name, level);
            }
        }

        private class Log4NetLogger : CommonLogging.Simple.AbstractSimpleLogger
        {
            private readonly ILog _log;

            public Log4NetLogger(string name, CommonLogging.LogLevel level) : base(name, level, false, false, false, null)
            {
                // The logger is taken from the repository of Utils's assembly. Messages reach the
                // debug file only when that repository is the one ConfigureDebugLogging
                // configured.
                _log = LogManager.GetLogger(typeof(Utils).Assembly, name);
            }

            protected override void WriteInternal(CommonLogging.LogLevel level, object message, Exception exception)
            {
                // Error, Fatal and Off map to log4net Error, and Warn maps to Warn. Trace, Debug
                // and Info all go to Debug.
                if (level >= CommonLogging.LogLevel.Error)
                {
                    _log.Error(message, exception);
                }
                else if (level == CommonLogging.LogLevel.Warn)
                {
                    _log.Warn(message, exception);
                }
                else
                {
                    _log.Debug(message, exception);
                }
            }
        }
    }
}
