/*
 * xUnit tests for client classes that run without a UI: the Sort extension on
 * ObservableCollection, and TCPStreamResource over a real loopback connection. Each network test
 * binds a TcpListener to port 0 so the OS picks a free port, then reads that port back from
 * LocalEndpoint.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using IxriRo.Model;
using IxriRo.TCP;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// Классы клиента, не требующие WPF (исходники подключены ссылками в Tests.csproj)
    /// </summary>
    public class ClientTests
    {
        [Fact]
        public void SortOrdersACollectionWithEqualItems()
        {
            // The value 1 appears twice, so the sort must keep equal items rather than drop or
            // merge them.
            var items = new ObservableCollection<int> { 1, 3, 2, 1 };
            items.Sort((a, b) => a.CompareTo(b));
            Assert.Equal(new[] { 1, 1, 2, 3 }, items);
        }

        [Fact]
        public void StreamResourceKeepsItsTimeoutsAfterAFailedReadOrWrite()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (listener.AcceptSocket())
                {
                    var resource = new TCPStreamResource(socket) { ReadTimeout = 3000, WriteTimeout = 3000 };
                    var buffer = new byte[4];
                    // The accepted peer never sends anything, so every Read overload is expected
                    // to throw; afterwards ReadTimeout must still be 3000.
                    Assert.Throws<SocketException>(() => resource.Read(buffer, 100));
                    Assert.Throws<SocketException>(() => resource.Read(buffer, 4, 100));
                    Assert.Throws<SocketException>(() => resource.Read(buffer, 0, 4, 100));
                    Assert.Equal(3000, resource.ReadTimeout);

                    // Shutting down our send side makes the next write fail, after which
                    // WriteTimeout is checked the same way.
                    socket.Shutdown(SocketShutdown.Send);
                    Assert.Throws<SocketException>(() => resource.Write(buffer, 100));
                    Assert.Equal(3000, resource.WriteTimeout);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void StreamResourceRestartConnectsAgain()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var resource = new TCPStreamResource(socket);
            // The listener is still open here, so Restart has a peer to reconnect to.
            resource.Restart();
            Assert.True(resource.IsStarted);
            resource.Stop();
            listener.Stop();
        }
    }
}
