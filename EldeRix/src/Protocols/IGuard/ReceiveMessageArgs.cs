/*
 * Parses a received IGuard frame into its counter, type, payload and a full copy. When the buffer
 * holds several frames back to back, it keeps only the last one. It then checks length and CRC
 * before reading the fields.
 */
using Extensions.CheckSum;
using Extensions.Convertings;
using EldeRix.Exceptions;
using EldeRix.Protocols.IGuard.Messages;
using System.Linq;


namespace EldeRix.Protocols.IGuard
{
	internal class ReceiveMessageArgs
	{
		public GuardMessageTypes Type { get; }
		public ushort Count { get; }
		public byte[] Data { get; }
		public byte[] FullData { get; }
		public ReceiveMessageArgs(byte[] data)
		{
			byte size = (byte)(data[0] + 1);
			if (data.Length < 6)
			{
				throw new InvalidMessageSizeException(System.BitConverter.ToString(data).Replace('-', ' '));
			}
			if (size != data.Length)
			{
				// Drops one frame at a time using its length byte. For example, a 14-byte buffer
				// starting with 6 drops 7 bytes and stops on the remaining 7-byte frame. A length
				// byte of 255 gives size 0, and a length past the end leaves nothing; both throw.
				for (; size != data.Length; size = (byte)(data[0] + 1))
				{
					if (size == 0)
					{
						throw new InvalidMessageSizeException(System.BitConverter.ToString(data).Replace('-', ' '));
					}
					//Если длиннее, чем должно быть - вероятно это несколько сообщений подряд. Определяем по первому байту (размер сообщения без первого байта)
					data = data.Skip(size).ToArray();
					if (data.Length == 0)
					{
						throw new InvalidMessageSizeException(System.BitConverter.ToString(data).Replace('-', ' '));
					}
				}
			}
			if (data.Length < 6)
			{
				throw new InvalidMessageSizeException(System.BitConverter.ToString(data).Replace('-', ' '));
			}
			//CrcCheck
			if (!data.CheckCrc16(1))
			{
				throw new InvalidMessageChecksumException(System.BitConverter.ToString(data).Replace('-', ' '));
			}
			Count = data.ToUInt16(3);
			Type = (GuardMessageTypes)data[5];
			Data = new byte[size - 6];

			System.Array.Copy(data, 6, Data, 0, Data.Length);
			FullData = new byte[data.Length];
			System.Array.Copy(data, FullData, data.Length);
		}
	}
}
