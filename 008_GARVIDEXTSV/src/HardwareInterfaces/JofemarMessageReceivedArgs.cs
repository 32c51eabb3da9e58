/*
 * Carries an asynchronous Jofemar message: its type, text and an optional byte of data.
 */
#region

using System;
using GARVIDEX.TSV.BusinessLogicComponents;

#endregion

namespace GARVIDEX.TSV.HardwareInterfaces
{
	public class JofemarMessageReceivedArgs : EventArgs
	{
		public JofemarAsyncEvent MessageType;
		public string Description;
		/// <summary>
		/// The two-argument constructor leaves this at zero. JofemarV3 reads it as a device address
		/// and subtracts Base from it.
		/// </summary>
		public byte Data;

		public JofemarMessageReceivedArgs(JofemarAsyncEvent messageType, string description)
		{
			MessageType = messageType;
			Description = description;
		}

		public JofemarMessageReceivedArgs(JofemarAsyncEvent messageType, byte data, string description)
		{
			MessageType = messageType;
			Description = description;
			Data = data;
		}
	}
}
