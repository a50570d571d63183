using EldeRix.Domain;


namespace EldeRix.Protocols.IGuard
{
	/// <summary>
	/// Настройки протокола IGuard
	/// </summary>
	public class IGuardSettings : IProtocolSettings
	{
		/// <summary>
		/// Время между попытками переподключения (в секундах).
		/// </summary>
		public int ReconnectTimeout { get; set; }
		/// <summary>
		/// Если = 0 то не отправлять. Значение в секундах.
		/// </summary>
		public int SendLostConnectionTimeout { get; set; }
		/// <summary>
		/// Если true - посылать сообщение со статусом подключен.
		/// </summary>
		public bool SendConnectedAtStarted { get; set; }
		public IConnectionSetting ConnectionSetting { get; set; }

		public IGuardSettings()
		{

		}
		/// <summary>
		/// Both timeouts are in seconds, and a lost-connection timeout of 0 turns that message off.
		/// ConnectionSetting is not set here and stays null.
		/// </summary>
		public IGuardSettings(int reconnectT, int lostConnT, bool connectedAtStarted)
		{
			ReconnectTimeout = reconnectT;
			SendLostConnectionTimeout = lostConnT;
			SendConnectedAtStarted = connectedAtStarted;
		}
	}
}
