using System.Collections.Specialized;
using log4net.Ext.GARVIDEX;

namespace TelveVan
{
	/// <summary>
	///   SJLogger writes the library's trace through the kiosk's logger. A level of 0 is an error;
	///   1 and 2 are information; 3 and above are detail.
	/// </summary>
	internal static class SJLogger
	{
		public const int SJ_LOG_CRITICAL = 0;
		public const int SJ_LOG_DEBUG = 4;

		public enum LoggingLevels { Normal = SJ_LOG_CRITICAL, Verbose = 3, Debug = SJ_LOG_DEBUG }

		private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(typeof(SJLogger));

		/// <summary>
		///   Writes an empty separator line.
		/// </summary>
		public static void strWrite(int level)
		{
			strWrite(level, "");
		}

		public static void strWrite(int level, string message)
		{
			if (level <= SJ_LOG_CRITICAL)
				Log.Error(message);
			else if (level < 3)
				Log.Info(message);
			else
				Log.Debug(message);
		}

		public static void strWrite(LoggingLevels level, string message)
		{
			strWrite((int)level, message);
		}

		/// <summary>
		///   Writes the message, then each field name with its value masked.
		/// </summary>
		public static void strWrite(int level, string message, NameValueCollection fields)
		{
			foreach (string key in fields.Keys)
				message += "\r\n  " + key + "=" + Mask(fields[key]);
			strWrite(level, message);
		}

		public static void strWrite(LoggingLevels level, string message, NameValueCollection fields)
		{
			strWrite((int)level, message, fields);
		}

		public static void strWriteResponse(int level, string message, string response)
		{
			strWrite(level, message + " " + response);
		}

		public static void strWriteResponse(LoggingLevels level, string message, string response)
		{
			strWrite((int)level, message + " " + response);
		}

		/// <summary>
		///   Hides card data: every character becomes '*', so only the length shows. null stays null.
		/// </summary>
		public static string Mask(string data)
		{
			return data == null ? null : new string('*', data.Length);
		}
	}
}
