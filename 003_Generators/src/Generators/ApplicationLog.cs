/*
 * Writes messages to the Windows event log under a source named after the executing assembly, at
 * information, error or warning level. Each write swallows any exception, so logging never throws
 * to its callers.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Generators
{
	public static class ApplicationLog
	{
		public static void Message(string text)
		{
			try
			{
				string logName = Assembly.GetExecutingAssembly().GetName().Name;
				EventLog.WriteEntry(logName, text, EventLogEntryType.Information);
			}
			catch (Exception)
			{
			}
		}

		public static void Error(string text)
		{
			try
			{
				string logName = Assembly.GetExecutingAssembly().GetName().Name;
				EventLog.WriteEntry(logName, text, EventLogEntryType.Error);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Appends the exception's ToString text on a new line.
		/// </summary>
		public static void Error(string message, Exception ex) => Error(message + Environment.NewLine + ex);

		public static void Warning(string text)
		{
			try
			{
				string logName = Assembly.GetExecutingAssembly().GetName().Name;
				EventLog.WriteEntry(logName, text, EventLogEntryType.Warning);
			}
			catch (Exception)
			{
			}
		}
		
		public static void Warning(string message, Exception ex) => Warning(message + Environment.NewLine + ex);
	}
}
