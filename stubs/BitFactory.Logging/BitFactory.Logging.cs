// Stand-in for the BitFactory logging library (BitFactory.Logging), which no package registry serves.
// It holds only what the agents call: CompositeLogger, TraceLogger, RollingFileLogger with its
// RollOverDateStrategy, Logger.Application and LogInfo/LogWarning/LogError/LogFatal.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BitFactory.Logging
{
	/// <summary>One log line before formatting; CompositeLogger hands the same entry to all its loggers.</summary>
	internal sealed class LogEntry
	{
		public DateTime Timestamp;
		public string Severity;
		public string Application;
		public object Category;
		public object Message;

		public string Format()
		{
			var text = new StringBuilder();
			text.Append('[').Append(Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append("] ");
			text.Append('[').Append(Severity).Append("] ");

			if (!string.IsNullOrEmpty(Application))
				text.Append(Application).Append(" -- ");

			if (Category != null)
				text.Append(Category).Append(" -- ");

			text.Append(Message == null ? "(null)" : Message.ToString());
			return text.ToString();
		}
	}

	public abstract class Logger
	{
		/// <summary>Name of the application, written into every entry.</summary>
		public string Application { get; set; }

		public void LogInfo(object anObject)
		{
			Log("Info", null, anObject);
		}

		public void LogWarning(object anObject)
		{
			Log("Warning", null, anObject);
		}

		public void LogError(object anObject)
		{
			Log("Error", null, anObject);
		}

		/// <summary>The first argument is the category, the second the entry itself (e.g. the exception).</summary>
		public void LogError(object aCategory, object anObject)
		{
			Log("Error", aCategory, anObject);
		}

		public void LogFatal(object anObject)
		{
			Log("Fatal", null, anObject);
		}

		private void Log(string severity, object category, object message)
		{
			var entry = new LogEntry
			{
				Timestamp = DateTime.Now,
				Severity = severity,
				Application = Application,
				Category = category,
				Message = message
			};

			try
			{
				WriteEntry(entry);
			}
			catch (Exception ex)
			{
				// A logger must never bring the application down.
				Trace.WriteLine("BitFactory.Logging: could not write log entry: " + ex.Message);
			}
		}

		internal abstract void WriteEntry(LogEntry entry);
	}

	/// <summary>Forwards every entry to all the loggers added to it.</summary>
	public class CompositeLogger : Logger
	{
		private readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();

		public void AddLogger(string aName, Logger aLogger)
		{
			if (aName == null)
				throw new ArgumentNullException(nameof(aName));
			if (aLogger == null)
				throw new ArgumentNullException(nameof(aLogger));

			lock (loggers)
			{
				loggers[aName] = aLogger;
			}
		}

		internal override void WriteEntry(LogEntry entry)
		{
			Logger[] targets;
			lock (loggers)
			{
				targets = new Logger[loggers.Count];
				loggers.Values.CopyTo(targets, 0);
			}

			foreach (var logger in targets)
			{
				try
				{
					logger.WriteEntry(entry);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("BitFactory.Logging: a logger failed: " + ex.Message);
				}
			}
		}
	}

	/// <summary>Writes entries to System.Diagnostics.Trace, and to the console when no other trace listener is set up.</summary>
	public class TraceLogger : Logger
	{
		internal override void WriteEntry(LogEntry entry)
		{
			var line = entry.Format();
			Trace.WriteLine(line);

			var onlyDefaultListener = true;
			foreach (TraceListener listener in Trace.Listeners)
			{
				if (!(listener is DefaultTraceListener))
					onlyDefaultListener = false;
			}

			if (onlyDefaultListener)
				Console.WriteLine(line);
		}
	}

	/// <summary>Appends entries to a file whose name its strategy derives from the current time.</summary>
	public class RollingFileLogger : Logger
	{
		public abstract class RollOverStrategy
		{
			internal abstract string GetFileName(DateTime now);
		}

		/// <summary>
		/// Takes a full path containing a {timestamp:FORMAT} item; the item is replaced by the current
		/// time in that format, so a new file starts whenever the formatted value changes.
		/// </summary>
		public class RollOverDateStrategy : RollOverStrategy
		{
			private static readonly Regex TimestampItem = new Regex(@"\{timestamp:([^}]+)\}");

			private readonly string fullPathFormat;

			public RollOverDateStrategy(string aFullPathFormat)
			{
				if (aFullPathFormat == null)
					throw new ArgumentNullException(nameof(aFullPathFormat));
				if (!TimestampItem.IsMatch(aFullPathFormat))
					throw new FormatException("The file name format must contain a {timestamp:FORMAT} item: " + aFullPathFormat);

				fullPathFormat = aFullPathFormat;
			}

			internal override string GetFileName(DateTime now)
			{
				return TimestampItem.Replace(fullPathFormat, match => now.ToString(match.Groups[1].Value, CultureInfo.InvariantCulture));
			}
		}

		private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

		private readonly RollOverStrategy strategy;
		private readonly object writeLock = new object();

		public RollingFileLogger(RollOverStrategy aStrategy)
		{
			strategy = aStrategy ?? throw new ArgumentNullException(nameof(aStrategy));
		}

		internal override void WriteEntry(LogEntry entry)
		{
			// The name is worked out for every entry, so the first entry of a new day goes to a new file.
			var path = Path.GetFullPath(strategy.GetFileName(entry.Timestamp));

			lock (writeLock)
			{
				var folder = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(folder))
					Directory.CreateDirectory(folder);

				File.AppendAllText(path, entry.Format() + Environment.NewLine, Utf8NoBom);
			}
		}
	}
}
