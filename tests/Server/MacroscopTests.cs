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
using TordeMex.ConfigurationMessages;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// EldeRix started as users start it (mono-service, ru_RU.UTF-8, MacroscopEnabled) with a Macroscop connection to
    /// the Macroscop stand-in (stubs/macroscop-server) and an i-Guard TCP server that the transmitter stand-in
    /// (stubs/iguard-transmitter) sends alarms to; a signed-in configurator session on a loopback socket.
    /// </summary>
    public class MacroscopTests
    {
        private const string DbName = "elderix_test_macroscop";
        private const int ConfiguratorPort = 30865;
        private const int IGuardPort = 30811;
        private const int MacroscopPort = 30880;

        private static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static Process Start(string file, string args, string stdin = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            var p = Process.Start(psi);
            p.StandardInput.Write(stdin ?? "");
            p.StandardInput.Close();
            return p;
        }

        private static string Run(string file, string args, string stdin = null)
        {
            using (var p = Start(file, args, stdin))
            {
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, $"{file} {args}: {output}");
                return output;
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        private static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(s).ReadToEnd();
        }

        #region Configurator session (002's framing: ushort length + JSON out, int length + JSON in)

        private static void Write(Socket client, IClientPcMessage msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
            client.Send(BitConverter.GetBytes((ushort)data.Length).Concat(data).ToArray());
        }

        private static byte[] ReadBytes(Socket client, int count)
        {
            var buffer = new byte[count];
            for (int total = 0, read; total < count; total += read)
                Assert.True((read = client.Receive(buffer, total, count - total, SocketFlags.None)) > 0, "the server closed the session");
            return buffer;
        }

        /// <summary>
        /// Items of the pushed lists up to the first T that matches (each list acknowledged as the client does).
        /// </summary>
        private static T ReadItem<T>(Socket client, Func<T, bool> match = null) where T : class
        {
            while (true)
            {
                var len = BitConverter.ToInt32(ReadBytes(client, 4), 0);
                if (!(Encoding.UTF8.GetString(ReadBytes(client, len)).DeserializeMessage() is ClientPcMessagesList list))
                    continue;
                Write(client, new Answers.Success());
                var item = list.Messages.OfType<T>().FirstOrDefault(m => match == null || match(m));
                if (item != null)
                    return item;
            }
        }

        private static Socket SignIn()
        {
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 30000 };
            client.Connect("127.0.0.1", ConfiguratorPort);
            const string address = "127.0.0.1:30865";
            byte[] plain = Encoding.Default.GetBytes("admin");
            string password;
            using (var aes = new RijndaelManaged { Padding = PaddingMode.ISO10126, Mode = CipherMode.CBC, BlockSize = 128 })
            {
                aes.Key = aes.IV = Encoding.Default.GetBytes(address + address).Take(16).ToArray();
                password = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
            Write(client, new Auth.ClientInfo { Address = address, Login = "admin", Password = password, ClientVersion = new Version(1, 0) });
            var len = BitConverter.ToInt32(ReadBytes(client, 4), 0);
            Assert.True(Assert.IsType<Auth.AuthAnswer>(Encoding.UTF8.GetString(ReadBytes(client, len)).DeserializeMessage()).Successful);
            Write(client, new Initialize.Begin());
            ReadItem<Initialize.End>(client);
            return client;
        }

        #endregion

        [Fact]
        public void PollReachesConfiguratorAndEventCodeSwitchesRouteProfile()
        {
            ClientPcMessageHelper.Init();
            var root = RepoRoot();
            var build = Directory.GetFiles(Path.Combine(root, "004_EldeRix", "bin"), "EldeRix.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var work = Path.Combine(Path.GetTempPath(), "elderix-macroscop-" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(work, "bin");
            Directory.CreateDirectory(bin);
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(build)))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            var configPath = Path.Combine(bin, "EldeRix.exe.config");
            var config = XDocument.Load(configPath);
            var settings = config.Root.Element("appSettings");
            foreach (var kv in new[] { ("DBName", DbName), ("ConfigurationConnectionPort", ConfiguratorPort.ToString()),
                ("LogDirectory", Path.Combine(work, "Log")), ("MacroscopEnabled", "true") })
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == kv.Item1).Remove();
                settings.Add(new XElement("add", new XAttribute("key", kv.Item1), new XAttribute("value", kv.Item2)));
            }
            config.Save(configPath);

            // Workplace 1 (by IP) has monitor 1 disabled and 2 enabled; workplace 2 (by login) is the duplicate.
            string sql = "DROP DATABASE IF EXISTS " + DbName + "; CREATE DATABASE " + DbName + " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci; USE " + DbName + ";" +
                File.ReadAllText(Path.Combine(root, "004_EldeRix", "db", "schema.sql")) +
                "INSERT INTO connections(id,type,protocol) VALUES (1,2,1),(5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (1,'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\"," +
                "\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":0,\"SendConnectedAtStarted\":false,\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"i-Guard\",\"Port\":{IGuardPort}}}}}')," +
                "(5,'{\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\",\"Servers\":[{\"ID\":1,\"IP\":\"127.0.0.1\"," +
                $"\"Port\":{MacroscopPort},\"Login\":\"root\",\"Password\":\"секрет\",\"Description\":\"\",\"Note\":\"\"}}],\"Workplaces\":[" +
                "{\"ID\":1,\"IP\":\"127.0.0.1\",\"Login\":\"\",\"Description\":\"\",\"MonitorNumber\":[1,2],\"MonitorDescription\":[\"\",\"\"]," +
                "\"MonitorEnabled\":[false,true],\"UseLoginToRequest\":false,\"AutoincrementMonitorNumber\":false}," +
                "{\"ID\":2,\"IP\":\"\",\"Login\":\"op2\",\"Description\":\"\",\"MonitorNumber\":[1],\"MonitorDescription\":[\"\"]," +
                "\"MonitorEnabled\":[true],\"UseLoginToRequest\":true,\"AutoincrementMonitorNumber\":false}]," +
                "\"ConnectionSetting\":{\"$type\":\"EldeRix.Domain.DefaultConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"Macroscop\"}}');" +
                "INSERT INTO transmitters(id,password) VALUES (101,1234);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (7,12,101);" +
                "INSERT INTO macroscop_translations VALUES (7,5,1,2,0,'p-alarm');";
            Run("mariadb", "-h127.0.0.1 -uelderix -pelderix --default-character-set=utf8mb4", sql);

            var lockFile = Path.Combine(work, "elderix.lock");
            var record = Path.Combine(work, "setprofile.jsonl");
            var service = Start("mono-service", $"--no-daemon -l:{lockFile} -d:{bin} EldeRix.exe");
            Process macroscop = null;
            try
            {
                // Init opens the i-Guard port once the DB answers ("Сервер запущен" may stay in the log's buffer).
                foreach (var port in new[] { ConfiguratorPort, IGuardPort })
                    Assert.True(WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 60), $"port {port}");
                using (var client = SignIn())
                {
                    // The video server comes up after the sign-in: the poll's change is pushed to the session.
                    macroscop = Start("python3", $"{Path.Combine(root, "stubs", "macroscop-server", "macroscop_server.py")} --port {MacroscopPort} " +
                        $"--login root --password секрет --version 3.1.0 --profile p-alarm=Тревога --profile p-day=День " +
                        $"--workplace 127.0.0.1=1,2 --workplace op2=1 --record {record}");
                    var change = ReadItem<Connections.ChangeMacroscop>(client, c => c.ServersVersions?.FirstOrDefault() == "3.1.0");
                    Assert.True(change.ServersAvailable.Single());
                    Assert.Equal(new[] { "p-alarm:Тревога", "p-day:День" }, change.ClusterProfiles.Select(p => p[0] + ":" + p[1]));
                }

                // Code 302 is outside 100-199 and is sent first; 130 switches the route's profile.
                Run("python3", $"{Path.Combine(root, "stubs", "iguard-transmitter", "iguard_transmitter.py")} 127.0.0.1 {IGuardPort} 101 1234 " +
                    "alarm=12,E,302 alarm=12,E,130");
                Assert.True(WaitFor(() => ReadShared(record).Split('\n').Count(l => l.Length > 0) >= 2, 15), ReadShared(record));
                Thread.Sleep(1000);
                var lines = ReadShared(record).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);
                Assert.Equal(new[]
                {
                    "{\"workplace\": \"127.0.0.1\", \"monitor\": 2, \"profile\": \"p-alarm\"}",
                    "{\"workplace\": \"op2\", \"monitor\": 1, \"profile\": \"p-alarm\"}"
                }, lines);
            }
            finally
            {
                if (File.Exists(lockFile))
                    Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
                if (!service.WaitForExit(30000))
                    service.Kill();
                if (macroscop != null && !macroscop.HasExited)
                    macroscop.Kill();
                Directory.Delete(work, true);
            }
        }
    }
}
