using System;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;

namespace CPPSerial
{
	/// <summary>
	/// Thrown when the serial port cannot be opened or written.
	/// </summary>
	internal class CommPortException : Exception
	{
		public CommPortException(string message, Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// Base of a serial device driver: opens the port its CommSettings name, sends bytes and hands
	/// each received byte, a break and modem line changes to the derived class.
	/// </summary>
	internal abstract class IPPSerial
	{
		public enum Parity { none = 0, odd = 1, even = 2, mark = 3, space = 4 }

		[Flags]
		public enum ModemStatus { None = 0, Cts = 1, Dsr = 2, Ring = 4, Rlsd = 8 }

		/// <summary>
		/// Port parameters; port is written "COMn:".
		/// </summary>
		public class CPPSerialSettings
		{
			public string port = "COM1:";
			public int baudRate = 19200;
			public int dataBits = 8;
			public Parity parity = Parity.none;

			public static CPPSerialSettings LoadFromXML(Stream s)
			{
				return LoadFromXML(s, typeof(CPPSerialSettings));
			}

			protected static CPPSerialSettings LoadFromXML(Stream s, Type t)
			{
				return (CPPSerialSettings)new XmlSerializer(t).Deserialize(s);
			}
		}

		private System.IO.Ports.SerialPort port;

		protected abstract CPPSerialSettings CommSettings();
		protected abstract void OnRxChar(byte c);
		protected abstract void OnBreak();
		protected abstract bool AfterOpen();
		protected abstract void BeforeClose(bool FromError);
		protected abstract void OnStatusChange(ModemStatus mask, ModemStatus state);

		/// <summary>
		/// Opens the port; false if AfterOpen refuses it. Throws CommPortException if the port cannot be opened.
		/// </summary>
		public virtual bool Open()
		{
			CPPSerialSettings cs = CommSettings();
			port = new System.IO.Ports.SerialPort(cs.port.TrimEnd(':'), cs.baudRate, (System.IO.Ports.Parity)cs.parity, cs.dataBits, StopBits.One);
			port.DataReceived += delegate
			{
				try
				{
					while (port.BytesToRead > 0)
						OnRxChar((byte)port.ReadByte());
				}
				catch (Exception) {}
			};
			port.PinChanged += delegate(object sender, SerialPinChangedEventArgs e)
			{
				if (e.EventType == SerialPinChange.Break)
					OnBreak();
				else
					OnStatusChange(Mask(e.EventType), (port.CtsHolding ? ModemStatus.Cts : 0) | (port.DsrHolding ? ModemStatus.Dsr : 0) | (port.CDHolding ? ModemStatus.Rlsd : 0));
			};
			try
			{
				port.Open();
			}
			catch (Exception e)
			{
				port = null;
				throw new CommPortException("Could not open " + cs.port + " " + e.Message, e);
			}
			if (AfterOpen())
				return true;
			Close();
			return false;
		}

		public virtual void Close()
		{
			if (port == null)
				return;
			BeforeClose(false);
			port.Close();
			port = null;
		}

		protected void Send(byte[] data)
		{
			try
			{
				port.Write(data, 0, data.Length);
			}
			catch (Exception e)
			{
				throw new CommPortException("Could not send on the serial port", e);
			}
		}

		protected void Send(byte c)
		{
			Send(new byte[] { c });
		}

		private static ModemStatus Mask(SerialPinChange change)
		{
			switch (change)
			{
				case SerialPinChange.CtsChanged:	return ModemStatus.Cts;
				case SerialPinChange.DsrChanged:	return ModemStatus.Dsr;
				case SerialPinChange.Ring:			return ModemStatus.Ring;
				case SerialPinChange.CDChanged:		return ModemStatus.Rlsd;
			}
			return ModemStatus.None;
		}
	}
}
