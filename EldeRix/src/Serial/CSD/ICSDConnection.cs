/*
 * Extends IConnection with byte-level reads and writes, a disconnect method, a GSM level, and
 * events for received data, disconnection and Ring.
 */
using System;

using EldeRix.Domain;

namespace EldeRix.Serial.CSD
{
	public interface ICSDConnection : IConnection
	{
		event Action<Byte[]> DataReceived;

		event Action Disconnected;

		event Action Ring;

		byte GSMLevel { get; }

		Byte[] Read(int timeout);

		void Write(Byte[] buf);

		void Disconnect();
	}
}
