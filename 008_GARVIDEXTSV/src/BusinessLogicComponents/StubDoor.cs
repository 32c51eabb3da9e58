/*
 * StubDoor implements IDoorMgr with empty methods, so every start, service and door call does
 * nothing.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
	public class StubDoor : IDoorMgr
	{
		#region IDoorMgr Members

		public void Start()
		{
		}

		public void TakeMachineOutOfService()
		{
		}

		public void CheckHeartbeatTimer()
		{
		}

		public void PrepareForExit()
		{
		}

		public void OpenProductDoor()
		{
		}

		public void CloseProductDoor()
		{
		}

		#endregion
	}
}
