/*
 * Extends IProtocol with its own ID and a parameterless Disconnected event.
 */
using System;

namespace EldeRix.Protocols.ServerConfigurator
{
	internal interface IServerConfigurator : IProtocol
	{
		event Action Disconnected;

		uint ID
		{
			get;
		}
	}
}
