using System;
using System.IO;
using Extensions.CheckSum;
using Extensions.Log;
using Xunit;

namespace Tests.Shared
{
    public class ExtensionsTests
    {
        [Fact]
        public void FileLoggerWritesItsLinesToItsFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt");
            var logger = new FileLogger(path, debugEnable: false);
            logger.Open();
            logger.WriteLine("first line");
            logger.Debug("hidden");
            logger.Close();

            string[] lines = File.ReadAllLines(path);
            Assert.Single(lines);
            Assert.EndsWith(" : first line", lines[0]);
        }

        // Кадр собирается так же, как IGuardExtensions.WritePacked: сумма при нулях в байтах 1-2,
        // записана старшим байтом вперед
        private static byte[] Frame(params byte[] payload)
        {
            byte[] msg = new byte[payload.Length + 5];
            msg[0] = (byte)(payload.Length + 4);
            Array.Copy(payload, 0, msg, 3, payload.Length);
            ushort crc = Crc16.BytesToCrc16(msg, 1, 0xffff);
            msg[1] = (byte)(crc >> 8);
            msg[2] = (byte)crc;
            return msg;
        }

        [Fact]
        public void IGuardFrameCheckPassesAWrittenFrameAndFailsAChangedByte()
        {
            byte[] frame = Frame(0, 1, 0x10, 0xAB, 0xCD);
            Assert.True(frame.CheckCrc16(1));

            frame[6] ^= 0x01;
            Assert.False(frame.CheckCrc16(1));
        }
    }
}
