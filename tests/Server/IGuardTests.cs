using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Domain.Devices;
using EldeRix.Domain.Transmitters;
using EldeRix.Protocols.IGuard;
using EldeRix.Protocols.ServerConfigurator;
using EldeRix.TCP;
using EldeRix.TCP.Server;
using Extensions.CheckSum;
using TordeMex.ConfigurationMessages;
using Xunit;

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
        private readonly Socket _configurator;

        private static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static void Sql(string db, string sql)
        {
            var psi = new ProcessStartInfo("mariadb", $"-h127.0.0.1 -uelderix -pelderix --default-character-set=utf8mb4 {db}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(sql);
                p.StandardInput.Close();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, err);
            }
        }

        public IGuardTests()
        {
            ClientPcMessageHelper.Init();
            Sql("", $"DROP DATABASE IF EXISTS {DbName}; CREATE DATABASE {DbName} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
            Sql(DbName, File.ReadAllText(Path.Combine(RepoRoot(), "004_EldeRix", "db", "schema.sql")) +
                "INSERT INTO connections(id,type,protocol) VALUES (1,2,1);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (1,'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\"," +
                "\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":1,\"SendConnectedAtStarted\":false,\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"i-Guard\",\"Port\":{Port}}}}}');" +
                "INSERT INTO transmitters(id,password) VALUES (5001,4321);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (77,512,5001);");
            DBResource.SetResource(new MySqlDbResource("127.0.0.1", "3306", "elderix", "elderix", DbName));
            AppSettings.Instance.DBConnected = true;
            var transmitter = new Transmitter(5001);
            TransmittersCollection.Instance.Add(transmitter);
            DevicesCollection.Instance.Add(new Device(77, 512, true, transmitter));
            _server = new TCPServer(1, new IGuardProtocolFactory(), 0, "i-Guard", true);
            _server.Start();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _configurator = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            _configurator.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var accepted = listener.AcceptSocket();
            listener.Stop();
            new ServerConfiguratorV1(null, new ConnectionsCollection(), new TCPStreamResource(0, accepted), new ChangesNotifier<uint>());
        }

        public void Dispose()
        {
            _configurator.Close();
            _server.Stop();
        }

        private void Write(IClientPcMessage msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
            _configurator.Send(BitConverter.GetBytes((ushort)data.Length).Concat(data).ToArray());
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            for (int total = 0; total < count;)
                total += _configurator.Receive(buffer, total, count - total, SocketFlags.None);
            return buffer;
        }

        /// <summary>
        /// Items of the pushed lists up to the first T (each list is acknowledged as the client does).
        /// </summary>
        private T ReadItem<T>(Func<T, bool> match = null) where T : class
        {
            while (true)
            {
                var json = Encoding.UTF8.GetString(ReadBytes(BitConverter.ToInt32(ReadBytes(4), 0)));
                var list = json.DeserializeMessage() as ClientPcMessagesList;
                if (list == null) continue;
                Write(new Answers.Success());
                var item = list.Messages.OfType<T>().FirstOrDefault(m => match == null || match(m));
                if (item != null)
                    return item;
            }
        }

        private void SignInConfigurator()
        {
            const string address = "127.0.0.1:6565";
            byte[] key = Encoding.Default.GetBytes(address + address).Take(16).ToArray();
            using (var aes = new RijndaelManaged { Padding = PaddingMode.ISO10126, Mode = CipherMode.CBC, BlockSize = 128, Key = key, IV = key })
            {
                byte[] plain = Encoding.Default.GetBytes("admin");
                Write(new Auth.ClientInfo
                {
                    Address = address, Login = "admin", ClientVersion = new Version(1, 0),
                    Password = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length))
                });
            }
            ReadBytes(BitConverter.ToInt32(ReadBytes(4), 0));
            Write(new Initialize.Begin());
            ReadItem<Initialize.End>();
        }

        private static byte[] Frame(byte type, ushort count, params byte[] data)
        {
            var msg = new byte[] { (byte)(data.Length + 5), 0, 0, (byte)(count >> 8), (byte)count, type }.Concat(data).ToArray();
            ushort crc = Crc16.BytesToCrc16(msg, 1, 0xffff);
            msg[1] = (byte)(crc >> 8);
            msg[2] = (byte)crc;
            return msg;
        }

        private static byte[] Init(uint password) =>
            Frame(0x0A, 0, new byte[] { 1, 0, 0, 0x13, 0x89 }.Concat(new[] { (byte)(password >> 24), (byte)(password >> 16), (byte)(password >> 8), (byte)password }).ToArray());

        private static byte[] Alarm(ushort count, byte attribute, byte code) =>
            Frame(0x02, count, 0x02, 0x00, attribute, 0, code, 1, 4, 26, 12, 14, 10, 20, 30);

        private static Socket Transmitter()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(IPAddress.Loopback, Port);
            return socket;
        }

        private static byte[] Answer(Socket socket)
        {
            var buffer = new byte[64];
            int len = socket.Receive(buffer);
            return buffer.Take(len).ToArray();
        }

        private static int EventCount(string where) =>
            DBResource.Instance.GetEvents(100)?.Count(e => e.ObjectID == 77 && (where == "350" ? e.Code == 350 : e.Code != 350)) ?? 0;

        [Fact]
        public void TransmitterSignsInAlarmsAreStoredPushedAndLinkLossFollows()
        {
            SignInConfigurator();

            using (var wrong = Transmitter())
            {
                wrong.Send(Init(1111));
                Assert.Equal(new byte[] { 0x0C, 0x01 }, Answer(wrong).Skip(5));
                Assert.Empty(Answer(wrong));
            }

            var link = Transmitter();
            link.Send(Init(4321));
            Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(link).Skip(5));

            // Two alarms in one write, then one with a broken CRC that must get no answer and no row
            link.Send(Alarm(1, 1, 30).Concat(Alarm(2, 3, 30)).ToArray());
            var answers = Answer(link);
            if (answers.Length < 12)
                answers = answers.Concat(Answer(link)).ToArray();
            Assert.Equal(Frame(0x04, 1).Concat(Frame(0x04, 2)), answers);
            link.ReceiveTimeout = 1500;
            var bad = Alarm(3, 1, 31);
            bad[2] ^= 0xFF;
            link.Send(bad);
            Assert.Throws<SocketException>(() => Answer(link));

            var first = ReadItem<Events.Receive>();
            var second = ReadItem<Events.Receive>();
            Assert.Equal(new[] { 1, 3 }, new[] { (int)first.Attribute, (int)second.Attribute });
            Assert.Equal(77u, first.ObjectID);
            Assert.Equal(30, (int)first.Code);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 20, 30), first.EventTime);
            Assert.Equal(2, EventCount("alarms"));

            link.Close();
            var lost = ReadItem<Events.Receive>(e => e.Code == 350);
            Assert.Equal(1, (int)lost.Attribute);
            Assert.Equal(1, EventCount("350"));
            Assert.NotNull(DBResource.Instance.GetTransmitterInfo(5001).LostConnectTime);
            Assert.Empty(_server.Clients);
        }
    }
}
