/*
 * Carries one mapping progress report: a status and a MapInfo snapshot.
 */
using System;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
	public class MapStatusArgs : EventArgs
	{
		private MapStatus _mapStatus;

		public MapStatus MapStatus
		{
			get { return _mapStatus; }
			set { _mapStatus = value; }
		}

		public MapInfo MapInfo
		{
			get
			{
				return _mapInfo;
			}
		}

		private readonly MapInfo _mapInfo = new MapInfo();

		/// <summary>
		/// Copies the given MapInfo field by field into a MapInfo this object owns. Later changes
		/// to the caller's object are therefore not seen. EventName is always rebuilt from
		/// EventID.ToString().
		/// </summary>
		public MapStatusArgs(MapStatus mapStatus, MapInfo mapInfo)
		{
			_mapInfo.MachineNumber = mapInfo.MachineNumber;
			_mapInfo.MachineVersion = mapInfo.MachineVersion;
			MapStatus = mapStatus;
			_mapInfo.Coil = mapInfo.Coil;
			_mapInfo.Channel = mapInfo.Channel;
			_mapInfo.Tray = mapInfo.Tray;
			_mapInfo.EventID = mapInfo.EventID;
			_mapInfo.EventName = mapInfo.EventID.ToString();
			_mapInfo.TotalChannelsMapped = mapInfo.TotalChannelsMapped;
			_mapInfo.TotalTraysMapped = mapInfo.TotalTraysMapped;
		}
	}
}
