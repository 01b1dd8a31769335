/*
 * Collects timestamped log lines in memory, optionally appends each one to a text file, and raises
 * EntryAdded for every line. Every level method prefixes a tag and goes through Write into
 * AddEntry, the single place where the list, the file and the event are touched. Level methods and
 * the Is*Enabled checks act only while the Logger property is non-null, and that property's value
 * is never called. A shared instance is available through Instance, but the constructors are
 * public, so separate loggers with their own lists can also exist.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace SELVEREN.Common.Logging
{
	public class SimpleLogger : ILogger
	{
        private string _logFile;

        /// <summary>
        /// Setting a path creates the file if it is missing; if that fails the property becomes
        /// null and entries are kept in memory only.
        /// </summary>
        public string LogFile
        {
            get { return _logFile; }
            set
            {
                if (initLogFile(value))
                    _logFile = value;
                else
                    _logFile = null;
            }
        }

	    /// <summary>
	    /// Returns true when the file already exists or was just created. On failure the error
	    /// entry is written before the setter changes _logFile, so it goes to memory and to the
	    /// previously set file, if any.
	    /// </summary>
	    private bool initLogFile(string logFile)
	    {
            try
            {
                if (!File.Exists(logFile))
                {
                    File.Create(logFile).Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                Write("[Error] Could not create Log '" + logFile + "' -- Ex: " + ex.Message);
                return false;
            }
	    }


	    /// <summary>
		/// Singleton instance of this logger.
		/// </summary>
		public static SimpleLogger Instance
		{
			get
			{
				// Two threads may each create an instance, but only the first one stored is ever
				// handed out.
				if (_instance == null)
				{
					System.Threading.Interlocked.CompareExchange(ref _instance, new SimpleLogger(), null);
				}

				return _instance;
			}
		}


		#region EntryAdded Event And Method Calls

		/// <summary>
		/// Event called whenever a new log entry is added to the log.
		/// </summary>
		public event EventHandler<LogEntryEventArgs> EntryAdded;

		#endregion EntryAdded Event And Method Calls


		#region Log Related Properties

		/// <summary>
		/// List of entries in the log.
		/// </summary>
		public List<string> Entries { get; set; }

        #endregion

        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static SimpleLogger _instance;

        /// <summary>
        /// All five level flags start true and are only read by the Is*Enabled properties.
        /// </summary>
        private bool _isDebugEnabled = true;
        private bool _isErrorEnabled = true;
        private bool _isFatalEnabled = true;
        private bool _isInfoEnabled = true;
        private bool _isWarnEnabled = true;

        public SimpleLogger()
        {
            Entries = new List<string>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so Entries exists before the LogFile
        /// setter can log a file creation failure through AddEntry.
        /// </summary>
        public SimpleLogger(string logFile) : this()
        {
            LogFile = logFile;
        }


        /// <summary>
		/// Writes the given string to our log in memory.
		/// </summary>
		/// <param name="message">
		/// A <see cref="System.String"/>.
		/// </param>
		private void Write(string message)
		{
            Write(message, null);
		}

        /// <summary>
        /// Writes the given string to our log in memory.
        /// </summary>
        /// <param name="message">
        /// A <see cref="System.String"/>.
        /// </param>
        private void Write(string message, Exception ex)
        {
            // Appends only the exception's Message, so Write("[Error]  Save failed", ex) with the
            // message "Disk full" gives "[Error]  Save failed -- Ex: Disk full"; a null exception
            // adds nothing.
            AddEntry(message + (ex != null ? " -- Ex: " + ex.Message : ""));
        }

        public void AddEntry(string entry)
        {
            // Stamped with the local time of day only, no date, in the current culture's long time
            // format.
            entry = string.Format("[{0}] {1}", DateTime.Now.ToLongTimeString(), entry);

            // One entry at a time, so threads logging together neither lose entries nor meet on
            // the open file.
            lock (this)
            {
                Entries.Add(entry);
  
                if (_logFile != null)
                {
                    // The file is opened, appended and closed for each entry, so it is never held
                    // open between entries. An I/O failure here reaches the caller after the entry
                    // is already in Entries.
                    var logWriter = File.AppendText(_logFile);
                    logWriter.WriteLine(entry);
                    logWriter.Close();
                }
            }

            // Raised after the lock is released, on the calling thread, with the timestamped text,
            // so handlers see an entry that is already stored.
            if (EntryAdded != null)
                EntryAdded(this, new LogEntryEventArgs(entry));
        }

        #region ILogger Members


        /// <summary>
        /// False while Logger is null, otherwise the flag, which starts true; the other four
        /// Is*Enabled properties follow the same rule.
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                if (Logger == null)
                    return false;

                return _isDebugEnabled;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                if (Logger == null)
                    return false;
                return _isErrorEnabled;
            }
        }


        public bool IsFatalEnabled
        {
            get
            {
                if (Logger == null)
                    return false;

                return _isFatalEnabled;
            }
        }


        public bool IsInfoEnabled
        {
            get
            {
                if (Logger == null)
                    return false;

                return _isInfoEnabled;
            }
        }


        public bool IsWarnEnabled
        {
            get
            {
                if (Logger == null)
                    return false;

                return _isWarnEnabled;
            }
        }

        /// <summary>
        /// Acts only as a switch: while it is null every level method drops its message and every
        /// Is*Enabled property returns false.
        /// </summary>
        public ILogger Logger { get; set; }



        /// <summary>
        /// Each level tag is followed by two spaces, as in "[Debug]  text", and every level method
        /// below uses the same pattern.
        /// </summary>
        public void Debug(string errorString)
        {
            if (Logger != null)
                Write("[Debug]  " + errorString);
        }


        public void Debug(string errorString, Exception exception)
        {
            if (Logger != null)
                Write("[Debug]  " + errorString, exception);
        }


        /// <summary>
        /// The message is formatted with args, as string.Format does.
        /// </summary>
        public void DebugFormatted(string errorString, params object[] args)
        {
            // The format is applied only when Logger is set, so a format string that does not
            // match its args throws FormatException only then.
            if (Logger != null)
                Write("[Debug]  " + string.Format(errorString, args));
        }


        public void Error(string errorString)
        {
            if (Logger != null)
                Write("[Error]  " + errorString);
        }


        public void Error(string message, Exception exception)
        {
            if (Logger != null)
                Write("[Error]  " + message, exception);
        }


        public void ErrorFormatted(string errorString, params object[] args)
        {
            if (Logger != null)
                Write("[Error]  " + string.Format(errorString, args));
        }


        public void Fatal(string message)
        {
            if (Logger != null)
                Write("[Fatal]  " + message);
        }


        public void Fatal(string message, Exception exception)
        {
            if (Logger != null)
                Write("[Fatal]  " + message, exception);
        }


        public void FatalFormatted(string message, params object[] args)
        {
            if (Logger != null)
                Write("[Fatal]  " + string.Format(message, args));
        }


        public void Info(string message)
        {
            if (Logger != null)
                Write("[Info]  " + message);
        }


        public void Info(string message, Exception exception)
        {
            if (Logger != null)
                Write("[Info]  " + message, exception);
        }


        public void InfoFormatted(string message, params object[] args)
        {
            if (Logger != null)
                Write("[Info]  " + string.Format(message, args));
        }


        public void Warn(string message)
        {
            if (Logger != null)
                Write("[Warn]  " + message);
        }


        /// <summary>
        /// Same path as the other exception overloads, tagged [Warn]; a null exception simply adds
        /// no suffix.
        /// </summary>
        public void Warn(string message, Exception exception)
        {
            if (Logger != null)
                Write("[Warn]  " + message, exception);
        }


        /// <summary>
        /// The args are formatted into the message before the tag is prefixed, so the tag text is
        /// never parsed as a format string.
        /// </summary>
        public void WarnFormatted(string message, params object[] args)
        {
            if (Logger != null)
                Write("[Warn]  " + string.Format(message, args));
        }

        #endregion
    }
}
