/*
 * Extends IProtocol with a connection-wait flag, several settable timeouts (including separate
 * GPRS and CSD keep-alive values), a method that fills device info from raw bytes, and two logging
 * hooks.
 */
namespace EldeRix.Protocols.IGuard
{
	public interface IIGuardProtocol : IProtocol
	{
		bool ConnectionWait
		{
			get;
			set;
		}

		int KeepAliveAddTimeoutGPRS
		{
			get;
			set;
		}

		int KeepAliveAddTimeoutCSD
		{
			get;
			set;
		}

		int ReconnectWaitTimeout
		{
			get;
			set;
		}

		int LostConnectionTimeout
		{
			get;
			set;
		}

		int WaitConnectionTimeout
		{
			get;
			set;
		}

		void FillDeviceInfo(byte[] data);

		void WriteDebug(string dbgMsg);

		void WriteLog(string logMsg);
	}
}
