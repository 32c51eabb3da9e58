using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelveVan
{
	/// <summary>
	///   SJMiniMicr reads swiped cards from a MagTek MiniMICR on a serial port (9600 8N1), which
	///   sends the card's tracks as text after each swipe.
	/// </summary>
	internal sealed class SJMiniMicr
	{
		private SerialPort port;

		public uint PortNumber
		{
			get { return port == null ? 0 : uint.Parse(port.PortName.Substring(3)); }
		}

		/// <summary>
		///   Opens COM portNumber, or with 0 the first of COM1 to COM9 that opens. Throws if none does.
		/// </summary>
		public void Open(uint portNumber)
		{
			Exception last = null;
			for (uint n = (portNumber == 0 ? 1 : portNumber); n <= (portNumber == 0 ? 9 : portNumber); n++)
			{
				try
				{
					port = new SerialPort("COM" + n, 9600, Parity.None, 8, StopBits.One);
					port.Open();
					return;
				}
				catch (Exception e)
				{
					last = e;
					port = null;
				}
			}
			throw new Exception("No MiniMICR port could be opened", last);
		}

		public void Close()
		{
			if (port != null)
				port.Close();
			port = null;
		}

		/// <summary>
		///   Waits up to timeoutSeconds for a swipe.
		/// </summary>
		/// <returns>The track two data with its sentinels, or "" on timeout.</returns>
		public string ReadTrackTwoData(uint timeoutSeconds)
		{
			string data = "";
			DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
			port.DiscardInBuffer();
			while (DateTime.Now < end)
			{
				data += port.ReadExisting();
				Match match = Regex.Match(data, @";\d+=\d+\?");
				if (match.Success)
					return match.Value;
				Thread.Sleep(50);
			}
			return "";
		}
	}
}
