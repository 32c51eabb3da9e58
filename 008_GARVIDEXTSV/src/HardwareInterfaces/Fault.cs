/*
 * Holds one machine fault: its raw code, VMS event type, description, optional machine id and
 * channel.
 */
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
	public struct Fault
	{
		private int _faultCode;

		public int FaultCode
		{
			get { return _faultCode; }
			set { _faultCode = value; }
		}

		private string _faultDescription;

		public string FaultDescription
		{
			get { return _faultDescription; }
			set { _faultDescription = value; }
		}

		private VMSEventType _vmsEventId;

		public VMSEventType VmsEventID
		{
			get { return _vmsEventId; }
			set { _vmsEventId = value; }
		}

		private int? _machineId;

		public int? MachineID
		{
			get { return _machineId; }
			set { _machineId = value; }
		}

		private string _channel;

		public string Channel
		{
			get { return _channel; }
			set { _channel = value; }
		}

		/// <summary>
		/// Joins the event type as a number, the fault code, the machine id and the channel into
		/// one key. For example, event 5, code 12, machine 2 and channel "A1" give
		/// "F:5/J:12M:2/C:A1". A null MachineID formats as empty text.
		/// </summary>
		public string Hash()
		{
			return string.Format("F:{0}/J:{1}M:{2}/C:{3}",
				(int) VmsEventID, FaultCode, MachineID, Channel);
		}
	}
}
