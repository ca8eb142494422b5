using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SolnoDor {

	/// <summary>
	/// Represents a single log message.
	/// </summary>
	public class Log {

		/// <summary>
		/// Represents available log levels.
		/// </summary>
		public enum LogLevel {

			// Don't change the order of constants in this enum.

			/// <summary>
			/// Only log warnings and errors.
			/// </summary>
			WarningsAndErrors,

			/// <summary>
			/// Log everythin, information level.
			/// </summary>
			Information,

			/// <summary>
			/// Log everythin, debug information.
			/// </summary>
			Debug,

			/// <summary>
			/// Log everythin, verbose
			/// </summary>
			Verbose
		}

		/// <summary>
		/// Unset, this is the first enum value, WarningsAndErrors, so only warnings and errors
		/// pass.
		/// </summary>
		private static LogLevel mCurrentLogLevel;

		/// <summary>
		/// Gets or sets the log level.
		/// </summary>
		public static LogLevel Level {
			get {
				return mCurrentLogLevel;
			}
			set {
				mCurrentLogLevel = value;
			}
		}

		private string mMessage;
		private object[] mArgs;
		private Level mLogLevel;
		private bool mLogWritten = false;

		private Log(Level lvl, string message, object[] args) {
			mMessage = message;
			mArgs = args;
			mLogLevel = lvl;
		}

		/// <summary>
		/// Generates a log message.
		/// </summary>
		/// <param name="lineNo">Number of a line of code where Write() method was invoked from.</param>
		/// <param name="filePath">The file path, from which Log instance was created.</param>
		/// <param name="memberName">Member name.</param>
		public void Write([CallerLineNumber] int lineNo = 0, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName="") {
			// Levels are compared as numbers. For example, at Information (1), Info (1) and Warn
			// (0) pass but Debug (2) does not.
			if (mCurrentLogLevel.ToInt() >= mLogLevel.ToInt()) {

				// Nothing is forwarded while a debugger is attached.
				if (!Debugger.IsAttached) {
					GarteLixComponent.WriteLogMessage(mLogLevel, memberName, System.IO.Path.GetFileName(filePath), lineNo, string.Format(mMessage, mArgs));
				}
			}
			// This is set even when the level filter drops the message, so filtered messages do
			// not make the finalizer throw.
			mLogWritten = true;
		}

		/// <summary>
		/// This method is called when a log message is created.
		/// </summary>
		public static void OnLogMessage(Level level, string message) {
		}

		/// <summary>
		/// The finalizer throws on the finalizer thread for any Log instance that never had Write
		/// called.
		/// </summary>
		~Log() {
			if (!mLogWritten) {
				throw new System.InvalidOperationException(string.Format("Log has been created, but not written. Have you forgotten to call Write()? Content: '{0}'.", mMessage));
			}
		}

		#region Static Methods

		/// <summary>
		/// Each factory returns an unwritten Log, and the caller must call Write on it.
		/// </summary>
		public static Log Warn(string message, params object[] args) {
			return new Log(SolnoDor.Level.Warn, message, args);
		}

		public static Log Error(string message, params object[] args) {
			return new Log(SolnoDor.Level.Error, message, args);
		}

		public static Log WTF(string message, params object[] args) {
			return new Log(SolnoDor.Level.WTF, message, args);
		}

		public static Log Info(string message, params object[] args) {
			return new Log(SolnoDor.Level.Info, message, args);
		}

		public static Log Debug(string message, params object[] args) {
			return new Log(SolnoDor.Level.Debug, message, args);
		}

		public static Log Verbose(string message, params object[] args) {
			return new Log(SolnoDor.Level.Verbose, message, args);
		}

		#endregion
	}

	/// <summary>
	/// Contains extensions for Log lass. Note that those extensions are in the same file as the class.
	/// </summary>
	static class Extensions {

		public static int ToInt(this Log.LogLevel logLvl) {

			switch (logLvl) {
				case Log.LogLevel.WarningsAndErrors:
					return (int)Log.LogLevel.WarningsAndErrors;

				case Log.LogLevel.Information:
					return (int)Log.LogLevel.Information;

				case Log.LogLevel.Debug:
					return (int)Log.LogLevel.Debug;

				case Log.LogLevel.Verbose:
					return (int)Log.LogLevel.Verbose;
			}

			// An unknown value maps to -1, which is below every message level, so nothing is
			// logged at that setting.
			return -1;
		}

		public static string GetTag(this Level level) {
			switch (level) {
				case Level.Debug:
					return "D";

				case Level.Error:
					return "E";

				case Level.Info:
					return "I";

				case Level.Verbose:
					return "V";

				case Level.Warn:
					return "W";

				case Level.WTF:
					return "WTF";

				case Level.Trace:
					return "T";

				case Level.UITrace:
					return "TT";
			}

			// A level not listed here gets an empty tag.
			return "";
		}

		public static int ToInt(this Level level) {
			switch (level) {
				case Level.Verbose:
					return (int)Log.LogLevel.Verbose;

				case Level.Debug:
					return (int)Log.LogLevel.Debug;

				case Level.Info:
					return (int)Log.LogLevel.Information;

				// Error, Warn, WTF, and any other unlisted level such as Trace map to 0, so they
				// pass at every listed setting.
				default: // OR case Level.Error: case Level.Warn: case Level.WTF
					return (int)Log.LogLevel.WarningsAndErrors;
			}
		}
	}
}
