using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Extensions.CheckSum;
using TordeMex.ConfigurationMessages;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// EldeRix started as users start it (mono-service) with an i-Guard CSD receiver on the GSM modem stand-in's pty
    /// (stubs/gsm-modem), its own MariaDB database and a signed-in configurator; the transmitter calls through the
    /// stand-in's TCP port.
    /// </summary>
    public class CsdTests
    {
        private const string DbName = "elderix_test_csd";
        private const int ConfiguratorPort = 30666;
        private const int ModemCallPort = 30602;

        private static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static string Run(string file, string args, string stdin = "")
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, $"{file} {args}: {err}");
                return output;
            }
        }

        private static string Sql(string db, string sql) =>
            Run("mariadb", $"-h127.0.0.1 -uelderix -pelderix --default-character-set=utf8mb4 {db}", sql);

        private static string ReadLogs(string dir) =>
            !Directory.Exists(dir) ? "" : string.Concat(Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories).Select(f =>
            {
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return new StreamReader(s).ReadToEnd();
            }));

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !condition())
                Thread.Sleep(200);
            return condition();
        }

        private static byte[] Frame(byte type, ushort count, params byte[] data)
        {
            var msg = new byte[] { (byte)(data.Length + 5), 0, 0, (byte)(count >> 8), (byte)count, type }.Concat(data).ToArray();
            ushort crc = Crc16.BytesToCrc16(msg, 1, 0xffff);
            msg[1] = (byte)(crc >> 8);
            msg[2] = (byte)crc;
            return msg;
        }

        // Init: version 1, ID 5002, password 4321
        private static readonly byte[] Init = Frame(0x0A, 0, 1, 0, 0, 0x13, 0x8A, 0, 0, 0x10, 0xE1);

        private static byte[] Answer(Socket socket)
        {
            var buffer = new byte[64];
            int len = socket.Receive(buffer);
            return buffer.Take(len).ToArray();
        }

        private static Socket Call()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 20000 };
            socket.Connect("127.0.0.1", ModemCallPort);
            return socket;
        }

        private class Configurator : IDisposable
        {
            private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 20000 };

            public Configurator()
            {
                _socket.Connect("127.0.0.1", ConfiguratorPort);
                string address = $"127.0.0.1:{ConfiguratorPort}";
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
                Assert.True(Assert.IsType<Auth.AuthAnswer>(Read()).Successful);
                Write(new Initialize.Begin());
                ReadItem<Initialize.End>();
            }

            private void Write(IClientPcMessage msg)
            {
                byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
                _socket.Send(BitConverter.GetBytes((ushort)data.Length).Concat(data).ToArray());
            }

            private byte[] ReadBytes(int count)
            {
                var buffer = new byte[count];
                for (int total = 0, read; total < count; total += read)
                    Assert.True((read = _socket.Receive(buffer, total, count - total, SocketFlags.None)) > 0, "the server closed the session");
                return buffer;
            }

            private IClientPcMessage Read() =>
                Encoding.UTF8.GetString(ReadBytes(BitConverter.ToInt32(ReadBytes(4), 0))).DeserializeMessage();

            /// <summary>
            /// Items of the pushed lists up to the first T (each list is acknowledged as the client does).
            /// </summary>
            public T ReadItem<T>(Func<T, bool> match = null) where T : class
            {
                while (true)
                {
                    if (!(Read() is ClientPcMessagesList list))
                        continue;
                    Write(new Answers.Success());
                    var item = list.Messages.OfType<T>().FirstOrDefault(m => match == null || match(m));
                    if (item != null)
                        return item;
                }
            }

            public void Dispose() => _socket.Close();
        }

        [Fact]
        public void ModemInitialisedCallCarriesAlarmNoCarrierEndsItAndNextCallIsAnswered()
        {
            ClientPcMessageHelper.Init();
            var root = RepoRoot();
            var build = Directory.GetFiles(Path.Combine(root, "004_EldeRix", "bin"), "EldeRix.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var work = Path.Combine(Path.GetTempPath(), "elderix-csd-" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(work, "bin");
            var logDir = Path.Combine(work, "Log");
            var tty = Path.Combine(work, "ttyModem0");
            Directory.CreateDirectory(bin);
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(build)))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            var configPath = Path.Combine(bin, "EldeRix.exe.config");
            var config = XDocument.Load(configPath);
            var settings = config.Root.Element("appSettings");
            foreach (var (key, value) in new[] { ("DBName", DbName), ("ConfigurationConnectionPort", ConfiguratorPort.ToString()), ("LogDirectory", logDir) })
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            config.Save(configPath);
            var ptylines = Path.Combine(work, "libptylines.so");
            Run("gcc", $"-shared -fPIC -O2 -o {ptylines} {Path.Combine(root, "stubs", "pty-lines", "ptylines.c")} -ldl");

            Sql("", $"DROP DATABASE IF EXISTS {DbName}; CREATE DATABASE {DbName} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
            Sql(DbName, File.ReadAllText(Path.Combine(root, "004_EldeRix", "db", "schema.sql")) +
                "INSERT INTO connections(id,type,protocol) VALUES (4,64,1);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (4,'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\"," +
                "\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":1,\"SendConnectedAtStarted\":false,\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.Serial.CSD.CSDServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"CSD\",\"Port\":\"{tty}\"}}}}');" +
                "INSERT INTO transmitters(id,password) VALUES (5002,4321);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (78,512,5002);");

            var modem = Process.Start(new ProcessStartInfo("python3",
                $"{Path.Combine(root, "stubs", "gsm-modem", "gsm_modem.py")} --port {tty} --listen {ModemCallPort} --reg-delay 1")
            { UseShellExecute = false });
            Assert.True(WaitFor(() => File.Exists(tty), 10), "the modem stand-in's pty is missing");
            var lockFile = Path.Combine(work, "elderix.lock");
            var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{bin} EldeRix.exe") { UseShellExecute = false, WorkingDirectory = bin };
            psi.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            psi.EnvironmentVariables["LD_PRELOAD"] = ptylines;
            var service = Process.Start(psi);
            try
            {
                Assert.True(WaitFor(() => ReadLogs(logDir).Contains($"Сервер запущен Port={tty}"), 60), ReadLogs(logDir));
                Assert.Contains("Модем инициализирован", ReadLogs(logDir));
                Assert.Contains("Уровень GSM сигнала 20", ReadLogs(logDir));

                using (var configurator = new Configurator())
                {
                    var call = Call();
                    call.Send(Init);
                    Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(call).Skip(5));
                    call.Send(Frame(0x02, 1, 0x02, 0x00, 1, 0, 130, 1, 4, 26, 12, 14, 10, 20, 30));
                    Assert.Equal(Frame(0x04, 1), Answer(call));
                    var alarm = configurator.ReadItem<Events.Receive>();
                    Assert.Equal(78u, alarm.ObjectID);
                    Assert.Equal(130, (int)alarm.Code);

                    // the caller hangs up: NO CARRIER ends the call and the link is lost (code 350)
                    call.Close();
                    Assert.Equal(1, (int)configurator.ReadItem<Events.Receive>(e => e.Code == 350).Attribute);
                    Assert.Contains("Вызов завершен: NO CARRIER", ReadLogs(logDir));

                    var next = Call();
                    next.Send(Init);
                    Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(next).Skip(5));
                    next.Close();
                }
                Assert.Equal("1", Sql(DbName, "SELECT COUNT(*) FROM events WHERE object_id=78 AND event_code=130 AND connection_id=4;")
                    .Split('\n')[1].Trim());

                Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
                Assert.True(service.WaitForExit(30000), "the service did not exit after SIGTERM");
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill();
                service.WaitForExit();
                Run("kill", "-TERM " + modem.Id);
                modem.WaitForExit(5000);
                Directory.Delete(work, true);
            }
        }
    }
}
