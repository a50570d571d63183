/*
 * Adds connect and disconnect events, each passing a sender and a connection.
 */
using System;

namespace EldeRix.Domain
{
	internal interface IClient : IConnection
	{
		event Action<object, IConnection> Disconnected;

		event Action<object, IConnection> Connected;
	}
}
