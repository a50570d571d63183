using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Protocols.ServerConfigurator;
using EldeRix.TCP;
using TordeMex.ConfigurationMessages;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The server side of the configurator protocol on a real loopback socket, with 002's framing
    /// (ushort length + JSON out, int length + JSON in) and a MariaDB test database made from schema.sql.
    /// </summary>
    public class ConfiguratorTests : IDisposable
    {
        private const string DbName = "elderix_test_configurator";
        private Socket _client;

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

        public ConfiguratorTests()
        {
            ClientPcMessageHelper.Init();
            Sql("", $"DROP DATABASE IF EXISTS {DbName}; CREATE DATABASE {DbName} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
            Sql(DbName, File.ReadAllText(Path.Combine(RepoRoot(), "004_EldeRix", "db", "schema.sql")));
            DBResource.SetResource(new MySqlDbResource("127.0.0.1", "3306", "elderix", "elderix", DbName));
            AppSettings.Instance.DBConnected = true;
            Connect();
        }

        /// <summary>
        /// A new configurator session on a loopback socket, created as ServerConfiguratorFactory does.
        /// </summary>
        private void Connect()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var accepted = listener.AcceptSocket();
            listener.Stop();
            new ServerConfiguratorV1(null, new ConnectionsCollection(), new TCPStreamResource(0, accepted), new ChangesNotifier<uint>());
        }

        public void Dispose() => _client.Close();

        private void Write(IClientPcMessage msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
            _client.Send(BitConverter.GetBytes((ushort)data.Length).Concat(data).ToArray());
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            for (int total = 0, read; total < count; total += read)
                if ((read = _client.Receive(buffer, total, count - total, SocketFlags.None)) == 0)
                    return null;
            return buffer;
        }

        /// <summary>
        /// Next frame; null when the server has closed the connection.
        /// </summary>
        private IClientPcMessage Read()
        {
            var len = ReadBytes(4);
            return len == null ? null : Encoding.UTF8.GetString(ReadBytes(BitConverter.ToInt32(len, 0))).DeserializeMessage();
        }

        /// <summary>
        /// Items of the pushed lists up to the first T (each list is acknowledged as the client does).
        /// </summary>
        private T ReadItem<T>(Func<T, bool> match = null) where T : class
        {
            while (true)
            {
                var list = Assert.IsType<ClientPcMessagesList>(Read());
                Write(new Answers.Success());
                var item = list.Messages.OfType<T>().FirstOrDefault(m => match == null || match(m));
                if (item != null)
                    return item;
            }
        }

        private static string Encrypt(string text, byte[] key)
        {
            using (var aes = new RijndaelManaged { Padding = PaddingMode.ISO10126, Mode = CipherMode.CBC, BlockSize = 128 })
            {
                aes.Key = aes.IV = key;
                byte[] plain = Encoding.Default.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        private IClientPcMessage SignIn(string login, string password)
        {
            const string address = "127.0.0.1:6565";
            Write(new Auth.ClientInfo
            {
                Address = address, Login = login, ClientVersion = new Version(1, 0),
                Password = Encrypt(password, Encoding.Default.GetBytes(address + address).Take(16).ToArray())
            });
            return Read();
        }

        [Fact]
        public void SeedUserSignsInLoadsAndAddsTransmitter()
        {
            var answer = Assert.IsType<Auth.AuthAnswer>(SignIn("admin", "admin"));
            Assert.True(answer.Successful);
            Assert.Equal(new string('+', 18), answer.Access);

            Write(new Initialize.Begin());
            ReadItem<Initialize.End>();

            Write(new Transmitters.Add { ID = 501, Password = 77, Description = "Склад", Handled = true, SimNumOne = "+7900" });
            Assert.IsType<Answers.Success>(Read());
            var pushed = ReadItem<Transmitters.Add>(t => t.ID == 501);
            Assert.Equal("Склад", pushed.Description);
            Assert.Equal(77u, DBResource.Instance.GetTransmitterInfo(501).Password);

            Write(new Transmitters.Add { ID = 501, Description = "again" });
            Assert.False(string.IsNullOrEmpty(Assert.IsType<Answers.Error>(Read()).Description));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndConnectionClosed()
        {
            var answer = Assert.IsType<Auth.AuthAnswer>(SignIn("admin", "wrong"));
            Assert.False(answer.Successful);
            Assert.Null(Read());
        }

        [Fact]
        public void AddedUserSignsInWithPasswordSentUnderLoginKey()
        {
            Assert.True(((Auth.AuthAnswer)SignIn("admin", "admin")).Successful);
            byte[] loginKey;
            using (var sha = SHA256.Create())
                loginKey = sha.ComputeHash(Encoding.Default.GetBytes("oper")).Take(16).ToArray();
            Write(new Users.AddUser { Login = "oper", Password = Encrypt("пароль1", loginKey) });
            Assert.IsType<Answers.Success>(Read());
            _client.Close();

            Connect();
            Assert.True(Assert.IsType<Auth.AuthAnswer>(SignIn("oper", "пароль1")).Successful);
        }
    }
}
