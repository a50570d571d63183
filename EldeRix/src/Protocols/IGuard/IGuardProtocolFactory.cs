/*
 * Authenticates a new IGuard connection from its first frame and hands it to the protocol version
 * it names. The stream overload accepts only TCP server connections; it reads that frame and
 * passes it to the byte overload. The byte overload checks size, CRC, a zero counter and the Init
 * type in turn, then dispatches on the version byte.
 */
using Extensions.CheckSum;
using Extensions.Convertings;
using TordeMex;
using EldeRix.Domain;
using EldeRix.Exceptions;
using EldeRix.Protocols.IGuard.Messages;
using System.IO;
using System.Net.Sockets;


namespace EldeRix.Protocols.IGuard
{
	// ReSharper disable once InconsistentNaming
	public class IGuardProtocolFactory : IProtocolFactory
	{
		public ProtocolTypes Type { get; } = ProtocolTypes.IGuard;

		public IProtocol Auth(IConnection connection, IStreamResource stream)
		{
			if (connection.Type == ConnectionTypes.TCPServer)
			{
				byte[] buffer = new byte[128];
				// At most 128 bytes are read, and only the count actually returned is copied on.
				int len = stream.Read(buffer, 15000);
				byte[] authMsg = new byte[len];
				System.Array.Copy(buffer, authMsg, len);
				return Auth(authMsg, connection, stream);
			}
			else
			{
				throw new System.NotSupportedException("Данный протокол не поддерживается.");
			}
		}

		public IProtocol Auth(byte[] authMsg, IConnection connection, IStreamResource stream)
		{
			if (authMsg.Length == 0)
			{ 
				throw new IOException("Клиент разорвал соединение");
			}
			// Byte 0 plus one must equal the whole length, so a minimal 7-byte init frame carries
			// 6 there.
			if (authMsg.Length < 7 || (byte)(authMsg[0] + 1) != authMsg.Length)
			{
				throw new InvalidMessageSizeException(Converters.GetHexStringFromByteArray(authMsg));
			}
			if (!authMsg.CheckCrc16(1))
			{
				throw new InvalidMessageChecksumException(Converters.GetHexStringFromByteArray(authMsg));
			}
			//Проверка счетчика
			if (Converters.ToUInt16(authMsg[3], authMsg[4]) != 0)
			{
				throw new InvalidMessageCountException(Converters.GetHexStringFromByteArray(authMsg));
			}
			//Проверка типа сообщения
			if (authMsg[5] != (byte)GuardMessageTypes.Init)
			{
				throw new InvalidMessageTypeException(Converters.GetHexStringFromByteArray(authMsg));
			}

			//Выбор версии протокола
			switch (authMsg[6])
			{
				case 0x01:
					// The connection is cast to IServer, so direct callers of this overload must
					// pass one.
					return IGuardProtocolV1.Auth(authMsg, stream, (IServer)connection);
				default:
					throw new System.NotSupportedException("Данная версия протокола не поддерживается.");
			}
		}
	}
}
