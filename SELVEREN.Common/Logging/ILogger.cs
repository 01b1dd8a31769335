/*
 * Logging contract with five levels. Each level offers a plain message, a message with an
 * exception and a format with arguments, plus a flag saying whether that level is enabled. A
 * caller can test the flag to avoid building a message for a level that would be dropped.
 */
using System;

namespace SELVEREN.Common.Logging
{
    public interface ILogger
    {
        bool IsDebugEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }

        void Debug(string errorString);
        void Debug(string errorString, Exception exception);
        /// <summary>
        /// Formatted variants take a composite format and its arguments; for example, "copied {0}
        /// of {1}" with 3 and 4 logs "copied 3 of 4" in the tests.
        /// </summary>
        void DebugFormatted(string errorString, params object[] args);
        void Error(string errorString);
        void Error(string message, Exception exception);
        void ErrorFormatted(string errorString, params object[] args);
        void Fatal(string message);
        void Fatal(string message, Exception exception);
        void FatalFormatted(string message, params object[] args);
        void Info(string message);
        void Info(string message, Exception exception);
        void InfoFormatted(string message, params object[] args);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void WarnFormatted(string message, params object[] args);
    }
}
