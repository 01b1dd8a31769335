using System;

namespace SELVEREN.Common.Logging {
    /// <summary>
    /// Static front for a single ILogger. Until Logger is set, every log call does nothing and
    /// every Is...Enabled property returns false, so entries logged before setup are dropped.
    /// </summary>
    public static class ErrorLogger {

        /// <summary>
        /// One instance serves every caller, and replacing it redirects all later calls.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// Returns true if debug level log entries will be logged.
        /// </summary>
        public static bool IsDebugEnabled {
            // Check this before building a costly debug message. It is false both when debug
            // logging is off and when no logger is set.
            get {
                if ( Logger == null ) {
                    return false;
                }
                return Logger.IsDebugEnabled;
            }
        }

        /// <summary>
        /// Returns true if error level log entries will be logged.
        /// </summary>
        public static bool IsErrorEnabled {
            get {
                if ( Logger == null ) {
                    return false;
                }
                return Logger.IsErrorEnabled;
            }
        }

        /// <summary>
        /// Returns true if fatal level log entries will be logged.
        /// </summary>
        public static bool IsFatalEnabled {
            get {
                if ( Logger == null ) {
                    return false;
                }
                return Logger.IsFatalEnabled;
            }
        }

        /// <summary>
        /// Returns true if information level log entries will be logged.
        /// </summary>
        public static bool IsInfoEnabled {
            get {
                if ( Logger == null ) {
                    return false;
                }
                return Logger.IsInfoEnabled;
            }
        }

        /// <summary>
        /// Returns true if warning level log entries will be logged.
        /// </summary>
        public static bool IsWarnEnabled {
            get {
                if ( Logger == null ) {
                    return false;
                }
                return Logger.IsWarnEnabled;
            }
        }
        /// <summary>
        /// Gets or Sets the logging provider.
        /// </summary>
        public static ILogger Logger {
            // Setting null turns all logging off. There is no default logger.
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="errorString">The message to log.</param>
        public static void Debug ( string errorString ) {
            // The null check runs on every call because Logger can be set or cleared at any time.
            if ( Logger != null ) {
                Logger.Debug ( errorString );
            }
        }

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="errorString">A message to log along with the exception.</param>
        /// <param name="exception">The exception to log.</param>
        public static void Debug ( string errorString, Exception exception ) {
            if ( Logger != null ) {
                Logger.Debug ( errorString, exception );
            }
        }

        /// <summary>
        /// The format string and args are passed on unchanged, so nothing is formatted here. When
        /// Logger is null the arguments are ignored.
        /// </summary>
        public static void DebugFormatted ( string errorString, params object[] args ) {
            if ( Logger != null ) {
                Logger.DebugFormatted ( errorString, args );
            }
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="errorString">The message to log.</param>
        public static void Error ( string errorString ) {
            if ( Logger != null ) {
                Logger.Error ( errorString );
            }
        }

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">A message to log along with the exception.</param>
        /// <param name="exception">The exception to log.</param>
        public static void Error ( string message, Exception exception ) {
            if ( Logger != null ) {
                Logger.Error ( message, exception );
            }
        }

        public static void ErrorFormatted ( string errorString, params object[] args ) {
            if ( Logger != null ) {
                Logger.ErrorFormatted ( errorString, args );
            }
        }

        /// <summary>
        /// Logs a fatal message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Fatal ( string message ) {
            if ( Logger != null ) {
                Logger.Fatal ( message );
            }
        }

        /// <summary>
        /// Logs a fatal message along with the exception.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void Fatal ( string message, Exception exception ) {
            if ( Logger != null ) {
                Logger.Fatal ( message, exception );
            }
        }

        /// <summary>
        /// Logs a formatted string as Fatal.
        /// </summary>
        /// <param name="message">Message format specifier.</param>
        /// <param name="args">Optional arguments.</param>
        public static void FatalFormatted ( string message, params object[] args ) {
            if ( Logger != null ) {
                Logger.FatalFormatted ( message, args );
            }
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Info ( string message ) {
            if ( Logger != null ) {
                Logger.Info ( message );
            }
        }

        /// <summary>
        /// Logs an information message with an exception.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void Info ( string message, Exception exception ) {
            if ( Logger != null ) {
                Logger.Info ( message, exception );
            }
        }

        /// <summary>
        /// Logs a formatted message as an informative event.
        /// </summary>
        /// <param name="message">The formatted message to log.</param>
        /// <param name="args">Optional list of parameters.</param>
        public static void InfoFormatted ( string message, params object[] args ) {
            if ( Logger != null ) {
                Logger.InfoFormatted ( message, args );
            }
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="message">The warning to log.</param>
        public static void Warn ( string message ) {
            if ( Logger != null ) {
                Logger.Warn ( message );
            }
        }

        /// <summary>
        /// Logs a warning with an exception.
        /// </summary>
        /// <param name="message">The warning to log.</param>
        /// <param name="exception">The exception to log.</param>
        public static void Warn ( string message, Exception exception ) {
            if ( Logger != null ) {
                Logger.Warn ( message, exception );
            }
        }

        /// <summary>
        /// Formats the Warning message and logs it.
        /// </summary>
        /// <param name="message">The warning to format and log.</param>
        /// <param name="args">The parameters to format into the message.</param>
        public static void WarnFormatted ( string message, params object[] args ) {
            if ( Logger != null ) {
                Logger.WarnFormatted ( message, args );
            }
        }
    }
}
