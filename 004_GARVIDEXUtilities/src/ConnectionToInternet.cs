using System;
using System.Net;

namespace GARVIDEX.Utilities
{
	/// <summary>
	/// Description of ConnectionToInternet.
	/// </summary>
	public static class ConnectionToInternet
	{
		#region Functions		
		/*===========================================================================*/
		/// <summary>
		/// Checks if a connection to the internet is available.
		/// </summary>
		/// <returns>true if connection is available, false otherwise</returns>
		public static bool Check() {
			
			// Create an HTTP request and HTTP response
			var request = (HttpWebRequest)WebRequest.Create ("http://www.google.com");
			HttpWebResponse response = null;

			bool _isConnectionToInternetAvailable = false;

			try {
				// GetResponse throws on timeouts, DNS failures and HTTP error statuses, so those
				// cases reach the catch block.
				response = (HttpWebResponse)request.GetResponse ();

				// If the response status returns OK, we are inside a network that has internet connection
				if (response.StatusCode.ToString ().Equals ("OK")) {
					_isConnectionToInternetAvailable = true;
				}
			} catch (Exception ex) {
				// Every failed check adds an entry to the error log, so frequent polling can grow
				// it quickly.
				Log.WriteToLog (ex);
				_isConnectionToInternetAvailable = false;
			} finally {
				if (response != null) {
					response.Close ();
				}

				// Abort is always called, even after a successful response, so no request stays
				// pending.
				request.Abort ();
			}

			return _isConnectionToInternetAvailable;
		} // end Check
		#endregion

		/*===========================================================================*/
		/// <summary>
		/// Checks if a server can be connected to in the given URL
		/// </summary>
		/// <param name="URL">The URL to check</param>
		/// <returns>true if connection to URL is available, false otherwise</returns>
		public static bool Check(string URL) {
			// Create an HTTP request and HTTP response
			HttpWebRequest request = null;
			HttpWebResponse response = null;

			bool _isConnectionToInternetAvailable = false;

			try {
				switch (URL) {
					// The literal "fake" skips all network access and reports success.
					case "fake":
						_isConnectionToInternetAvailable = true;
						break;
					default:
						request = (HttpWebRequest)WebRequest.Create ("http://" + URL);
						response = (HttpWebResponse)request.GetResponse ();

						// If the response status returns OK, we are inside a network that has internet connection
						if (response.StatusCode.ToString ().Equals ("OK")) {
							_isConnectionToInternetAvailable = true;
						}
						break;
				}
			} catch (Exception ex) {
				Log.WriteToLog (ex);
				_isConnectionToInternetAvailable = false;
			} finally {
				if (response != null) {
					response.Close ();
				}

				// request stays null in the "fake" branch, so both handles are checked before use.
				if (request != null) {
					request.Abort ();
				}
			}

			return _isConnectionToInternetAvailable;
		}
	}
}
