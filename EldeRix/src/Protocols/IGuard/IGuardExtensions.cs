/*
 * Builds IGuard frames, writes them to a stream resource and returns the bytes sent. A frame is a
 * length byte, a two-byte CRC, a two-byte counter, an optional type byte and the payload.
 * GetMsgType reads the type back from offset 5.
 */
using Extensions.CheckSum;
using EldeRix.Domain;
using System;
using System.Net.Sockets;


namespace EldeRix.Protocols.IGuard
{
	public static class IGuardExtensions
	{
		public static byte[] WritePacked(this IStreamResource resource, byte type, ushort count, byte[] data = null)
		{
			int datalen = data != null ? data.Length : 0;
			// Byte 0 does not count itself, so 3 payload bytes give a 9-byte frame with byte 0
			// equal to 8.
			byte[] msg = new byte[datalen + 6];
			//Размер указывается без учета размера, первого байта, контр.суммы
			msg[0] = (byte)(datalen + 5);
			byte[] cnt = BitConverter.GetBytes(count);
			msg[3] = cnt[1];
			msg[4] = cnt[0];
			msg[5] = type;
			if (data != null)
			{
				System.Array.Copy(data, 0, msg, 6, datalen);
			}

			// The CRC is taken from index 1 while bytes 1 and 2 are still zero, then stored high
			// byte first on a little-endian host.
			byte[] crc = System.BitConverter.GetBytes(Crc16.BytesToCrc16(msg, 1, 0xffff));
			msg[1] = crc[1];
			msg[2] = crc[0];
			resource.Write(msg);
			return msg;
		}

		public static byte[] WritePacked(this IStreamResource resource, ushort count, byte[] data)
		{
			int datalen = data != null ? data.Length : 0;
			byte[] msg = new byte[datalen + 5];
			//Размер указывается без учета размера, первого байта, контр.суммы
			msg[0] = (byte)(datalen + 4);
			byte[] cnt = BitConverter.GetBytes(count);
			msg[3] = cnt[1];
			msg[4] = cnt[0];
			if (data != null)
			{
				System.Array.Copy(data, 0, msg, 5, datalen);
			}

			byte[] crc = System.BitConverter.GetBytes(Crc16.BytesToCrc16(msg, 1, 0xffff));
			msg[1] = crc[1];
			msg[2] = crc[0];
			resource.Write(msg);
			return msg;
		}

		public static byte GetMsgType(this byte[] data)
		{
			return data[5];
		}
	}
}
