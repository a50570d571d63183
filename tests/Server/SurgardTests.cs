/*
 * Drives the Sur-Gard TCP client path inside the test process. The constructor opens a loopback
 * listener on a free port and builds the database with connection 2 pointing at that port. Start
 * wires client, protocol and device listener, accepts the link and runs Receive on a background
 * thread. Receive records each terminated frame and answers it with the byte in _answer unless
 * _silent is set, so a test can switch between acknowledgement, negative answer and silence while
 * the link stays up. Outcomes are read back from translated_events, from the frames received and,
 * in one test, from configurator notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldeRix.DataBase;
using EldeRix.Domain.Devices;
using EldeRix.Protocols;
using EldeRix.Protocols.IGuard.Messages;
using EldeRix.Protocols.Surgard;
using EldeRix.Protocols.SystemMessages;
using EldeRix.TCP;
using EldeRix.TCP.Client;
using TordeMex;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;

namespace Tests.Server
{
    /// <summary>
    /// An alarm of an object routed to a Sur-Gard TCP client connection, joined as EldeRixService.Init joins it
    /// (TCPClient + SurgardProtocol, Start then StartReceive, the Device's listeners), against a loopback receiver
    /// that answers 0x06 (or NAK) unless told to stay silent, and a MariaDB test database made from schema.sql.
    /// </summary>
    public class SurgardTests : IDisposable
    {
        private const string DbName = "elderix_test_surgard";
        /// <summary>
        /// Port 0 lets the system pick a free port; the constructor and the tests read the chosen
        /// port back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled by the receiver thread and read by the test thread, so both sides lock on it.
        /// </summary>
        private readonly List<string> _received = new List<string>();
        /// <summary>
        /// Written by the test thread and read by the receiver thread at each frame, hence
        /// volatile; a change applies to the next frame.
        /// </summary>
        private volatile bool _silent;
        private volatile byte _answer = 0x06;
        /// <summary>
        /// Set by Start; closing it in Dispose makes the blocked Receive throw, and the receiver
        /// thread swallows that.
        /// </summary>
        private Socket _socket;
        private ConfiguratorSession _configurator;

        public SurgardTests()
        {
            ClientPcMessageHelper.Init();
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // KeepAliveTimeout 1 keeps keep-alives frequent, so a queued message is retried well
            // within the 20 s waits. Events 1 (code 130, then 1 and 5) and 2 (code 350) are the
            // events whose translated_events status Status reads.
            CreateAndUseDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (2,1,18);" +
                "INSERT INTO connections_params VALUES (2,'{\"$type\":\"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix\",\"KeepAliveTimeout\":1," +
                "\"ConnectionSetting\":{\"$type\":\"EldeRix.TCP.Client.TCPClientConnectionSetting, EldeRix\",\"IsUsed\":true," +
                $"\"Description\":\"Sur-Gard\",\"IP\":\"127.0.0.1\",\"Port\":{port}}}}}');" +
                "INSERT INTO transmitters(id,password) VALUES (100,1);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (1,123,100);" +
                "INSERT INTO events VALUES (1,1,1,NOW(),NOW(),1,130,1,5),(2,1,1,NOW(),NOW(),3,350,0,0);");
        }

        /// <summary>
        /// The socket is closed first so the receiver thread stops before the listener goes away.
        /// </summary>
        public void Dispose()
        {
            _socket?.Close();
            _configurator?.Dispose();
            _listener.Stop();
        }

        /// <summary>
        /// The receiver: each message up to 0x14 is kept, and answered with _answer (0x06) unless silent.
        /// </summary>
        private void Receive()
        {
            var message = new StringBuilder();
            var buffer = new byte[256];
            int n;
            // Receive returns 0 once the peer closes, which ends the loop; a reset or a local
            // close throws instead.
            while ((n = _socket.Receive(buffer)) > 0)
                for (int i = 0; i < n; i++)
                {
                    // Each byte becomes one char, and the 0x14 terminator stays in the stored
                    // frame, so expected strings end in \x14.
                    message.Append((char)buffer[i]);
                    if (buffer[i] != 0x14)
                        continue;
                    lock (_received)
                        _received.Add(message.ToString());
                    message.Clear();
                    // The answer is read per frame, so setting _answer or _silent between sends
                    // changes only the frames that follow.
                    if (!_silent)
                        _socket.Send(new byte[] { _answer });
                }
        }

        /// <summary>
        /// The status column comes back as text, so callers compare it with the enum value cast to
        /// byte and formatted, e.g. "…".
        /// </summary>
        private static string Status(uint eventId) =>
            Sql(DbName, $"SELECT status FROM translated_events WHERE event_id={eventId} AND connection_id=2");

        /// <summary>
        /// The match is exact, terminator included; a frame that differs in any character does not
        /// count.
        /// </summary>
        private bool Received(string message)
        {
            lock (_received)
                return _received.Contains(message);
        }

        /// <summary>
        /// The object number is fixed at 123, the number given to the Device in Start.
        /// </summary>
        private static IMessage Alarm(uint id, GuardV1AlarmMessage.GuardClassifiers attribute, ushort code, byte section, byte zone) =>
            new GuardMessage(new GuardV1AlarmMessage { ID = id, ObjectNum = 123, Attribute = attribute, Code = code, Section = section, ZoneNum = zone });

        /// <summary>
        /// The connection joined as Init joins it, linked to the receiver, with object 123 routed to it.
        /// </summary>
        private (SurgardProtocol, IProtocol) Start()
        {
            // Client and protocol are joined in Init's order: Start first, then StartReceive.
            var client = new TCPClient(2, "127.0.0.1", 0, "Sur-Gard", true);
            var protocol = new SurgardProtocol(client.GetStreamResource());
            client.Start();
            protocol.StartReceive();
            // AcceptSocket blocks until the client's Start has reached the listener.
            _socket = _listener.AcceptSocket();
            // The receiver thread is a background thread, so it cannot keep the test host alive
            // after a test ends.
            new Thread(() => { try { Receive(); } catch (SocketException) { } }) { IsBackground = true }.Start();
            var device = new Device(1, 123, true, null);
            // With one protocol loaded, Listeners[0] is that protocol's listener on the device,
            // and sends go through the device's route.
            device.ReLoadListeners(new IProtocol[] { protocol });
            return (protocol, device.Listeners[0]);
        }

        [Fact]
        public void AlarmIsSentAndAckedSilenceQueuesItAndTheAnswerResendsIt()
        {
            // An in-process configurator session signed in as admin receives the Sended and
            // ErrorSended notifications read below.
            _configurator = ConfiguratorSession.InThisProcess();
            _configurator.SignInAsAdminAndLoad();
            var (protocol, listener) = Start();
            try
            {
                listener.Send(Alarm(1, GuardV1AlarmMessage.GuardClassifiers.Event, 130, 1, 5));
                // The expected frame carries object 123, code 130, section 1 and zone 5 of the
                // alarm just sent.
                Assert.True(Received("5011 180123E13001005\x14"));
                Assert.Equal(((byte)TranslatedMsgStatus.Success).ToString(), Status(1));
                // ErrorSended is read through the Events.Sended type, so only the exact-type
                // comparison tells a success notification from an error one.
                var sended = _configurator.ReadItem<Events.Sended>();
                Assert.Equal(typeof(Events.Sended), sended.GetType());
                Assert.Equal((1u, 2u), (sended.ID, sended.SendedConnectionID));

                _silent = true;
                // The link-restored system event of the object: code 350, restore.
                listener.Send(new SystemMessage(new SystemMsgDeviceConnected(1, 123, DateTime.Now, 2)));
                Assert.True(Received("5011 180123R35000000\x14"));
                Assert.Equal(((byte)TranslatedMsgStatus.NotConnected).ToString(), Status(2));
                sended = _configurator.ReadItem<Events.Sended>();
                Assert.Equal(typeof(Events.ErrorSended), sended.GetType());
                Assert.Equal(2u, sended.ID);

                // Once the receiver answers again, the next acknowledged keep-alive sends the queue.
                _silent = false;
                var sw = Stopwatch.StartNew();
                // The queue is resent by a later keep-alive, not at once, so the status is polled
                // every 200 ms for up to 20 s.
                while (Status(2) != ((byte)TranslatedMsgStatus.Success).ToString() && sw.Elapsed < TimeSpan.FromSeconds(20))
                    Thread.Sleep(200);
                Assert.Equal(((byte)TranslatedMsgStatus.Success).ToString(), Status(2));
                sended = _configurator.ReadItem<Events.Sended>();
                Assert.Equal(typeof(Events.Sended), sended.GetType());
                Assert.Equal(2u, sended.ID);
            }
            finally
            {
                protocol.Close();
            }
        }

        [Fact]
        public void AlarmAnsweredWithNakIsQueuedAndSentOnceTheReceiverAcks()
        {
            // 0x15 is a negative answer: the receiver still replies, but it does not acknowledge.
            _answer = 0x15;
            var (protocol, listener) = Start();
            try
            {
                listener.Send(Alarm(1, GuardV1AlarmMessage.GuardClassifiers.Event, 130, 1, 5));
                // Right after the negatively answered send, the status must already be
                // NotConnected.
                Assert.Equal(((byte)TranslatedMsgStatus.NotConnected).ToString(), Status(1));
                _answer = 0x06;
                Assert.True(WaitFor(() => Status(1) == ((byte)TranslatedMsgStatus.Success).ToString(), 20), Status(1));
            }
            finally
            {
                protocol.Close();
            }
        }

        [Fact]
        public void CloseDuringASendLeavesTheLinkClosed()
        {
            _silent = true;
            var (protocol, listener) = Start();
            // The send runs on another task because the silent receiver never answers; Close is
            // called while that send is still under way.
            Task.Run(() => listener.Send(Alarm(1, GuardV1AlarmMessage.GuardClassifiers.Event, 130, 1, 5)));
            Thread.Sleep(1000);
            protocol.Close();
            // Pending turning true within 3 s would mean the client tried to connect again after
            // Close.
            Assert.False(WaitFor(() => _listener.Pending(), 3), "the link was opened again after Close");
        }

        [Fact]
        public void StartAfterAConnectTimeoutConnectsOnceTheReceiverAnswers()
        {
            // The receiver's accept queue is full, so the first Start gets no answer within its 3 s.
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The fixture's listener is stopped so a listener with a backlog of 0 can take the
            // same port, the one connection 2 points at.
            _listener.Stop();
            var receiver = new TcpListener(IPAddress.Loopback, port);
            receiver.Start(0);
            var queued = new List<TcpClient>();
            // Three connection attempts that are never accepted fill that backlog, so the next
            // connect gets no answer.
            for (int i = 0; i < 3; i++)
            {
                queued.Add(new TcpClient());
                queued[i].BeginConnect("127.0.0.1", port, null, null);
            }
            Thread.Sleep(300);
            var client = new TCPClient(2, "127.0.0.1", 0, "Sur-Gard", true);
            try
            {
                // Only the exact Exception type passes, not a subclass such as SocketException.
                Assert.Throws<Exception>(() => client.Start());
                // From here the receiver answers: it takes every connection, late retransmitted ones too.
                queued.ForEach(c => c.Close());
                // This accept loop runs until receiver.Stop makes AcceptSocket throw, which ends
                // the task.
                Task.Run(() =>
                {
                    while (true)
                        receiver.AcceptSocket().Close();
                });
                Thread.Sleep(1000);
                // The same TCPClient object that failed to start must now connect.
                client.Start();
                Assert.True(client.IsStarted);
                client.Stop();
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void RestartAndStartAfterADropConnectAgain()
        {
            // The stream starts from an already connected socket; its peer is accepted and closed
            // at once, so Restart must open a second connection.
            var stream = new TCPStreamResource(2, Connect(((IPEndPoint)_listener.LocalEndpoint).Port, 0));
            _listener.AcceptSocket().Close();
            stream.Restart();
            Assert.True(stream.IsStarted);
            var peer = _listener.AcceptSocket();
            // A linger time of 0 makes Close reset the connection, so the next Read fails with a
            // SocketException and the stream is marked not started.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            Assert.ThrowsAny<SocketException>(() => stream.Read(new byte[8], 1000));
            Assert.False(stream.IsStarted);
            // Start on the dropped stream connects again, which the next AcceptSocket takes.
            stream.Start();
            Assert.True(stream.IsStarted);
            _listener.AcceptSocket().Close();
            stream.Stop();
        }

        [Fact]
        public void NotSentEventOfADeletedObjectIsSentAfterARestart()
        {
            // A translated_events row for event 1 on connection 2 is stored before the object is
            // deleted, so the event is still pending when Start runs.
            Sql(DbName, "INSERT INTO translated_events VALUES (1,NOW(),0,2);");
            Assert.True(DBResource.Instance.DeleteDevice(1));
            var (protocol, _) = Start();
            try
            {
                // Nothing is sent by the test; the frame comes from Start alone, with 0000 where
                // 0123 stood for the deleted object.
                Assert.True(WaitFor(() => Received("5011 180000E13001005\x14"), 20));
            }
            finally
            {
                protocol.Close();
            }
        }
    }
}
