/*
 * Checks two shared helpers. The file logger keeps only non-debug lines while debug is off. A
 * frame that the i-Guard writer sends over a real loopback socket must pass the CRC-16 check as
 * received and fail it after one bit is flipped.
 */
using System;
using System.IO;
using Extensions.CheckSum;
using Extensions.Log;
using System.Net;
using System.Net.Sockets;
using EldeRix.Protocols.IGuard;
using EldeRix.TCP;
using Xunit;

namespace Tests.Shared
{
    public class ExtensionsTests
    {
        [Fact]
        public void FileLoggerWritesItsLinesToItsFile()
        {
            // The log goes into a new, randomly named temp folder, so no earlier run's file can
            // add lines.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt");
            var logger = new FileLogger(path, debugEnable: false);
            logger.Open();
            logger.WriteLine("first line");
            logger.Debug("hidden");
            logger.Close();

            string[] lines = File.ReadAllLines(path);
            // With debugEnable false the Debug line is dropped, leaving one line.
            Assert.Single(lines);
            // Only the end of the line is checked, since the logger writes its own prefix before "
            // : ".
            Assert.EndsWith(" : first line", lines[0]);
        }

        [Fact]
        public void IGuardFrameCheckPassesAWrittenFrameAndFailsAChangedByte()
        {
            // кадр пишет сам сервер (IGuardExtensions.WritePacked) в сокет
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var accepted = listener.AcceptSocket())
                {
                    // The listener is stopped once the one connection is accepted; the accepted
                    // socket stays open.
                    listener.Stop();
                    // WritePacked both sends the frame and returns its bytes, so the test knows
                    // how many to read back.
                    byte[] frame = new TCPStreamResource(0, accepted).WritePacked(0x02, 1, new byte[] { 0x10, 0xAB, 0xCD });
                    byte[] received = new byte[frame.Length];
                    Assert.Equal(frame.Length, client.GetStream().Read(received, 0, received.Length));
                    Assert.True(received.CheckCrc16(1));

                    // Flipping the low bit of byte 6 changes a single bit of the received frame.
                    received[6] ^= 0x01;
                    Assert.False(received.CheckCrc16(1));
                }
            }
        }
    }
}
