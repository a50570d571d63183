/*
 * Extends IProtocol with readable settings and a SettingsChanged event that passes the protocol.
 */
using System;

namespace EldeRix.Protocols.Macroscop
{
	public interface IMacroscopProtocol : IProtocol
	{
		event Action<IMacroscopProtocol> SettingsChanged;

		MacroscopSettings Settings { get; }
	}
}
