/*
 * Checks the IGuard protocol over a real loopback TCPServer running inside the test process, with
 * a fresh database and a configurator session in the same process. The constructor fills the
 * database and the in-process transmitter and device collections before the server starts. Dispose
 * closes the session and stops the server after the test. The test plays a transmitter: a refused
 * sign-in, an accepted one, acknowledged and rejected alarms, a frame sent by the server, then a
 * hang-up. It checks the answers on the socket, the pushes to the session and the rows in the
 * database.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using EldeRix.DataBase;
using EldeRix.Domain.Devices;
using EldeRix.Domain.Transmitters;
using EldeRix.Protocols.IGuard;
using EldeRix.Protocols.IGuard.Messages;
using EldeRix.TCP.Server;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;

namespace Tests.Server
{
    /// <summary>
    /// An i-Guard transmitter on a real loopback TCPServer with IGuardProtocolFactory (as Init builds it) and a
    /// signed-in configurator session, against a MariaDB test database made from schema.sql.
    /// </summary>
    public class IGuardTests : IDisposable
    {
        private const string DbName = "elderix_test_iguard";
        private const int Port = 30511;
        private readonly TCPServer _server;
        private readonly ConfiguratorSession _configurator;

        public IGuardTests()
        {
            ClientPcMessageHelper.Init();
            // Connection 1 is a TCP server on Port; transmitter 5001 with password 4321 owns
            // object 77.
            CreateAndUseDatabase(DbName,
                "INSERT INTO connections(id,type,protocol) VALUES (1,2,1);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (1,'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\"," +
                "\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":1,\"SendConnectedAtStarted\":false,\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"i-Guard\",\"Port\":{Port}}}}}');" +
                "INSERT INTO transmitters(id,password) VALUES (5001,4321);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (77,512,5001);");
            // The same IDs go into the in-process collections by hand: device 77, with object
            // number 512, belongs to transmitter 5001.
            var transmitter = new Transmitter(5001);
            TransmittersCollection.Instance.Add(transmitter);
            DevicesCollection.Instance.Add(new Device(77, 512, true, transmitter));
            // The first argument, 1, is the connection ID of the database row above.
            _server = new TCPServer(1, new IGuardProtocolFactory(), 0, "i-Guard", true);
            _server.Start();
            _configurator = ConfiguratorSession.InThisProcess();
        }

        public void Dispose()
        {
            _configurator.Dispose();
            _server.Stop();
        }

        private static Socket Transmitter() => Connect(Port, 5000);

        /// <summary>
        /// Counts the latest 100 events of object 77: "350" counts only code 350, and any other
        /// text counts every other code; a null list counts as 0.
        /// </summary>
        private static int EventCount(string where) =>
            DBResource.Instance.GetEvents(100)?.Count(e => e.ObjectID == 77 && (where == "350" ? e.Code == 350 : e.Code != 350)) ?? 0;

        [Fact]
        public void TransmitterSignsInAlarmsAreStoredPushedAndLinkLossFollows()
        {
            // The session is signed in and loaded before the transmitter connects, since it only
            // gets pushes once the load is done.
            _configurator.SignInAsAdminAndLoad();

            using (var wrong = Transmitter())
            {
                wrong.Send(Init(5001, 1111));
                // Status byte 0x01 refuses the wrong password.
                Assert.Equal(new byte[] { 0x0C, 0x01 }, Answer(wrong).Skip(5));
                // Receive returns 0 bytes when the server closes the socket, so an empty answer
                // shows the refused link was dropped; mere silence would throw after 5 s instead.
                Assert.Empty(Answer(wrong));
            }

            var link = Transmitter();
            link.Send(Init(5001, 4321));
            Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(link).Skip(5));

            // Two alarms in one write, then one with a broken CRC that must get no answer and no row
            link.Send(Alarm(1, 1, 30).Concat(Alarm(2, 3, 30)).ToArray());
            var answers = Answer(link);
            // Two 6-byte acknowledgements make 12 bytes; they may arrive in one read or in two, so
            // a short first read is topped up once.
            if (answers.Length < 12)
                answers = answers.Concat(Answer(link)).ToArray();
            Assert.Equal(Frame(0x04, 1).Concat(Frame(0x04, 2)), answers);
            // With a 1.5 s timeout the expected silence ends quickly, as a SocketException.
            link.ReceiveTimeout = 1500;
            var bad = Alarm(3, 1, 31);
            // Flipping the low CRC byte makes the frame's checksum wrong.
            bad[2] ^= 0xFF;
            link.Send(bad);
            Assert.Throws<SocketException>(() => Answer(link));
            // A message the server sends to the transmitter (type byte first in its data) is one whole frame
            var sent = new GuardV1AlarmMessage { ObjectNum = 512, Attribute = GuardV1AlarmMessage.GuardClassifiers.Event, Code = 30, AlarmTime = new DateTime(2026, 12, 14) };
            // Single also asserts that only the accepted link is still connected.
            _server.Clients.Single().Send(new GuardMessage(sent));
            // The server numbers its own frame 1, and the message's leading type byte moves into
            // the frame header, so only the rest is data.
            Assert.Equal(Frame(0x02, 1, sent.ToBytesArray().Skip(1).ToArray()), Answer(link));

            var first = _configurator.ReadItem<Events.Receive>();
            var second = _configurator.ReadItem<Events.Receive>();
            // The two good alarms are pushed in the order they were sent, with attributes 1 and 3.
            Assert.Equal(new[] { 1, 3 }, new[] { (int)first.Attribute, (int)second.Attribute });
            Assert.Equal(77u, first.ObjectID);
            Assert.Equal(30, (int)first.Code);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 20, 30), first.EventTime);
            // Only the two good alarms are stored; the broken frame adds no row.
            Assert.Equal(2, EventCount("alarms"));

            link.Close();
            // The filter skips any other pushes until the link-loss event arrives.
            var lost = _configurator.ReadItem<Events.Receive>(e => e.Code == 350);
            Assert.Equal(1, (int)lost.Attribute);
            Assert.Equal(1, EventCount("350"));
            // The transmitter record gets a lost-connection time.
            Assert.NotNull(DBResource.Instance.GetTransmitterInfo(5001).LostConnectTime);
            // The server has removed the closed client from Clients.
            Assert.Empty(_server.Clients);
        }
    }
}
