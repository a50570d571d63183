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
using System.Xml.Linq;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Protocols.ServerConfigurator;
using EldeRix.TCP;
using Extensions.CheckSum;
using TordeMex.ConfigurationMessages;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// What the server's tests share: processes, the MariaDB test database, EldeRix under mono-service in a temp folder,
    /// i-Guard frames and configurator sessions.
    /// </summary>
    internal static class ServerTestSupport
    {
        public static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static Process Start(string file, string args, string stdin = "")
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            var process = Process.Start(psi);
            process.StandardInput.Write(stdin);
            process.StandardInput.Close();
            return process;
        }

        /// <summary>
        /// Runs a program to its end, fails unless it exits with 0; returns its standard output.
        /// </summary>
        public static string Run(string file, string args, string stdin = "")
        {
            using (var process = Start(file, args, stdin))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{file} {args}: {output}{error}");
                return output;
            }
        }

        /// <summary>
        /// Runs SQL through the mariadb client as elderix; returns the rows without column names.
        /// </summary>
        public static string Sql(string db, string sql) =>
            Run("mariadb", $"-h127.0.0.1 -uelderix -pelderix -N --default-character-set=utf8mb4 {db}", sql).Trim();

        /// <summary>
        /// A new database made from EldeRix/db/schema.sql, then the given SQL.
        /// </summary>
        public static void CreateDatabase(string db, string sql = "")
        {
            Sql("", $"DROP DATABASE IF EXISTS {db}; CREATE DATABASE {db} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
            Sql(db, File.ReadAllText(Path.Combine(RepoRoot(), "EldeRix", "db", "schema.sql")) + sql);
        }

        /// <summary>
        /// CreateDatabase, and this process's DBResource set to it.
        /// </summary>
        public static void CreateAndUseDatabase(string db, string sql = "")
        {
            CreateDatabase(db, sql);
            DBResource.SetResource(new MySqlDbResource("127.0.0.1", "3306", "elderix", "elderix", db));
            AppSettings.Instance.DBConnected = true;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !condition())
                Thread.Sleep(200);
            return condition();
        }

        public static bool CanConnect(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return client.Connected;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static Socket Connect(int port, int receiveTimeout)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = receiveTimeout };
            socket.Connect(IPAddress.Loopback, port);
            return socket;
        }

        /// <summary>
        /// A file another process may be writing; "" while it is missing.
        /// </summary>
        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(s).ReadToEnd();
        }

        public static string ReadLogs(string dir, string pattern = "*.log") =>
            !Directory.Exists(dir) ? "" : string.Concat(Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Select(ReadShared));

        #region EldeRix under mono-service

        public static string TempFolder(string prefix) => Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The newest EldeRix build copied to work/bin, its config set to the database, the configurator port, the log folder
        /// work/Log and the given further settings; returns the bin folder.
        /// </summary>
        public static string CopyBuild(string work, string db, int configuratorPort, params (string Key, string Value)[] settings)
        {
            var build = Directory.GetFiles(Path.Combine(RepoRoot(), "EldeRix", "bin"), "EldeRix.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var bin = Path.Combine(work, "bin");
            Directory.CreateDirectory(bin);
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(build)))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            var configPath = Path.Combine(bin, "EldeRix.exe.config");
            var config = XDocument.Load(configPath);
            var appSettings = config.Root.Element("appSettings");
            foreach (var (key, value) in new[] { ("DBName", db), ("ConfigurationConnectionPort", configuratorPort.ToString()),
                ("LogDirectory", Path.Combine(work, "Log")) }.Concat(settings))
            {
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            config.Save(configPath);
            return bin;
        }

        /// <summary>
        /// EldeRix started as users start it: mono-service, ru_RU.UTF-8, with the given further environment.
        /// </summary>
        public static Process StartService(string lockFile, string bin, params (string Name, string Value)[] environment)
        {
            var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{bin} EldeRix.exe") { UseShellExecute = false, WorkingDirectory = bin };
            psi.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            foreach (var (name, value) in environment)
                psi.EnvironmentVariables[name] = value;
            return Process.Start(psi);
        }

        public static void StopService(Process service, string lockFile)
        {
            Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
            Assert.True(service.WaitForExit(30000), "the service did not exit after SIGTERM");
        }

        public static void KillIfRunning(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        #endregion

        #region i-Guard frames

        public static byte[] Frame(byte type, ushort count, params byte[] data)
        {
            var msg = new byte[] { (byte)(data.Length + 5), 0, 0, (byte)(count >> 8), (byte)count, type }.Concat(data).ToArray();
            ushort crc = Crc16.BytesToCrc16(msg, 1, 0xffff);
            msg[1] = (byte)(crc >> 8);
            msg[2] = (byte)crc;
            return msg;
        }

        /// <summary>
        /// Init: version 1, the transmitter's ID and password.
        /// </summary>
        public static byte[] Init(uint id, uint password) =>
            Frame(0x0A, 0, 1, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id,
                (byte)(password >> 24), (byte)(password >> 16), (byte)(password >> 8), (byte)password);

        public static byte[] Alarm(ushort count, byte attribute, byte code) =>
            Frame(0x02, count, 0x02, 0x00, attribute, 0, code, 1, 4, 26, 12, 14, 10, 20, 30);

        public static byte[] Answer(Socket socket)
        {
            var buffer = new byte[64];
            int len = socket.Receive(buffer);
            return buffer.Take(len).ToArray();
        }

        #endregion

        public static string Encrypt(string text, byte[] key)
        {
            using (var aes = new RijndaelManaged { Padding = PaddingMode.ISO10126, Mode = CipherMode.CBC, BlockSize = 128 })
            {
                aes.Key = aes.IV = key;
                byte[] plain = Encoding.Default.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// A configurator session with 002's framing: ushort length + JSON out, int length + JSON in.
        /// </summary>
        internal sealed class ConfiguratorSession : IDisposable
        {
            private readonly Socket _socket;
            private readonly string _address;

            private ConfiguratorSession(int port, string address)
            {
                _socket = Connect(port, 30000);
                _address = address;
            }

            /// <summary>
            /// A new session of this process on a loopback socket, created as ServerConfiguratorFactory does.
            /// </summary>
            public static ConfiguratorSession InThisProcess()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var session = new ConfiguratorSession(((IPEndPoint)listener.LocalEndpoint).Port, "127.0.0.1:6565");
                var accepted = listener.AcceptSocket();
                listener.Stop();
                new ServerConfiguratorV1(null, new ConnectionsCollection(), new TCPStreamResource(0, accepted), new ChangesNotifier<uint>());
                return session;
            }

            /// <summary>
            /// A session with a running service's configurator port, not signed in.
            /// </summary>
            public static ConfiguratorSession ToService(int port) => new ConfiguratorSession(port, $"127.0.0.1:{port}");

            /// <summary>
            /// A session with a running service's configurator port, signed in as admin and loaded.
            /// </summary>
            public static ConfiguratorSession SignedInToService(int port)
            {
                var session = ToService(port);
                session.SignInAsAdminAndLoad();
                return session;
            }

            public void Write(IClientPcMessage msg)
            {
                byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
                _socket.Send(BitConverter.GetBytes((ushort)data.Length).Concat(data).ToArray());
            }

            private byte[] ReadBytes(int count)
            {
                var buffer = new byte[count];
                for (int total = 0, read; total < count; total += read)
                    if ((read = _socket.Receive(buffer, total, count - total, SocketFlags.None)) == 0)
                        return null;
                return buffer;
            }

            /// <summary>
            /// Next frame; null when the server has closed the connection.
            /// </summary>
            public IClientPcMessage Read()
            {
                var len = ReadBytes(4);
                return len == null ? null : Encoding.UTF8.GetString(ReadBytes(BitConverter.ToInt32(len, 0))).DeserializeMessage();
            }

            /// <summary>
            /// Items of the pushed lists up to the first T (each list is acknowledged as the client does).
            /// </summary>
            public T ReadItem<T>(Func<T, bool> match = null) where T : class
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

            public IClientPcMessage SignIn(string login, string password)
            {
                Write(new Auth.ClientInfo
                {
                    Address = _address, Login = login, ClientVersion = new Version(1, 0),
                    Password = Encrypt(password, Encoding.Default.GetBytes(_address + _address).Take(16).ToArray())
                });
                return Read();
            }

            /// <summary>
            /// Signed in as the seed user admin/admin, then the initial load: the session gets pushes once it is done.
            /// </summary>
            public void SignInAsAdminAndLoad()
            {
                Assert.True(Assert.IsType<Auth.AuthAnswer>(SignIn("admin", "admin")).Successful);
                Write(new Initialize.Begin());
                ReadItem<Initialize.End>();
            }

            public void Dispose() => _socket.Close();
        }
    }
}
