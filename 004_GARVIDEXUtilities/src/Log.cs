using System;
using System.Reflection;
using System.IO;
using System.Text;

namespace GARVIDEX.Utilities {
	/// <summary>
	/// Description of Log.
	/// </summary>
	public static class Log {

		#region Constants
		/// <summary>
		/// Upper bound used by ShrinkLogFileIfTooBig; only lines beyond this count are dropped from
		/// the start of the file.
		/// </summary>
		const int MAX_LINES_IN_LOG_FILE = 10000;
		const string LOG_FILENAME = "Errors.txt";
		#endregion

		/*===========================================================================*/
		/// <summary>
		/// Opens a stream to the log file and appends the message with a DateTime stamp
		/// </summary>
		/// <param name="message">the message to log</param>
		public static void WriteToLog(string message) {
			// Any failure, including an unwritable folder, is swallowed so logging can never throw
			// into the caller.
			try {
				CreateLogFileIfNotExists ();
				// The path is built from the folder of this assembly, not the working directory,
				// so the log sits beside the library file.
				using (FileStream fs = new FileStream(GetApplicationPath() + @"\" + LOG_FILENAME, FileMode.Append, FileAccess.Write, FileShare.Write)) {
					// Each entry ends in CRLF, so one message without embedded line breaks adds
					// exactly one line to the file.
					AddText(fs, DateTime.Now.ToString() + " - " + message + "\r\n");
				}
			} catch (Exception) {
			}
		}

		/*===========================================================================*/
		/// <summary>
		/// Opens a stream to the log file and appends the exception message with a DateTime stamp
		/// </summary>
		/// <param name="ex">the exception to log</param>
		public static void WriteToLog(Exception ex) {
			try {
				CreateLogFileIfNotExists ();				
				using (FileStream fs = new FileStream(GetApplicationPath() + @"\" + LOG_FILENAME, FileMode.Append, FileAccess.Write, FileShare.Write)) {
					// ex.ToString() includes the stack trace and inner exceptions, so one entry
					// may span many lines.
					AddText(fs, DateTime.Now.ToString() + " - " + ex.ToString() + "\r\n");
				}
			} catch {
			}
		}

		private static void CreateLogFileIfNotExists() {
			if (!File.Exists (GetApplicationPath () + @"\" + LOG_FILENAME)) {
				// File.Create returns an open stream; disposing it at once releases the handle
				// before the append stream opens.
				File.Create (GetApplicationPath () + @"\" + LOG_FILENAME).Dispose ();
			}
		}

		/*===========================================================================*/
		/// <summary>
		/// Encodes a stream into UTF8 format.
		/// </summary>
		/// <param name="fs">the file stream</param>
		/// <param name="value">the string being written to the log</param>
		private static void AddText(FileStream fs, String value) {
			// This call returns only the encoded characters, so no byte order mark is written
			// between entries.
			byte[] info = new UTF8Encoding(true).GetBytes(value);
			fs.Write(info, 0, info.Length);
		}

		/*===========================================================================*/
		/// <summary>
		/// Opens a streamreader, and checks to see if the log file has more lines than the maximum allowed lines.
		/// </summary>
		private static void ShrinkLogFileIfTooBig(){
			int numberOfLogFileLines = 0;
			using (StreamReader reader = new StreamReader (GetApplicationPath () + @"\" + LOG_FILENAME)) {
				while (reader.ReadLine () != null) {
					numberOfLogFileLines++;
				}
			}

			if (numberOfLogFileLines > MAX_LINES_IN_LOG_FILE) {
				// For example, 10005 lines with a maximum of 10000 gives 5 lines to drop from the
				// start.
				int linesToTransfer = numberOfLogFileLines - MAX_LINES_IN_LOG_FILE;
				int counter = 0;
				string textToTransfer = "";

				// Opens a reader and writer to transfer lines from the current log file to a new one
				using (StreamReader reader = new StreamReader (GetApplicationPath () + @"\" + LOG_FILENAME)) {
					using (StreamWriter writer = File.AppendText (GetApplicationPath () + @"\" + "tempLogFile.txt")) {
						// The loop runs while counter is at most linesToTransfer, so it reads
						// linesToTransfer + 1 lines before copying the rest.
						while (counter <= linesToTransfer) {			
							reader.ReadLine ();
							counter++;
						}
						textToTransfer = reader.ReadToEnd ();
						writer.Write (textToTransfer);
					}
				}

				// Delete the old log file, and rename the new one to the name of the old one
				File.Delete (GetApplicationPath () + @"\" + LOG_FILENAME);
				// Delete must come first because File.Move throws if the target name already
				// exists.
				File.Move (GetApplicationPath () + @"\" + "tempLogFile.txt", GetApplicationPath () + @"\" + LOG_FILENAME);
			}

		}

		/*===========================================================================*/
		/// <summary>
		/// Gets the application path
		/// </summary>
		/// <returns>the file path as a string</returns>
		private static string GetApplicationPath() {
			return Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
		}


	}
}
