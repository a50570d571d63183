using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// EldeRix started as users start it (mono-service, ru_RU.UTF-8) against its own MariaDB database on 127.0.0.1
    /// (user elderix/elderix) holding a connection row of each kind; stopped with SIGTERM.
    /// </summary>
    public class ServiceStartTests
    {
        private const string DbName = "elderix_test_service";
        private const int ConfiguratorPort = 26565;
        private const int IGuardPort = 27001;

        private static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static string Run(string file, string args, string stdin = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(stdin ?? "");
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, $"{file} {args}: {output}");
                return output;
            }
        }

        private static void Sql(string db, string sql) =>
            Run("mariadb", $"-h127.0.0.1 -uelderix -pelderix --default-character-set=utf8mb4 {db}", sql);

        private static string ReadLog(string logDir) =>
            Directory.Exists(logDir)
                ? string.Concat(Directory.GetFiles(logDir, "main.log", SearchOption.AllDirectories).Select(f =>
                {
                    using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        return new StreamReader(s).ReadToEnd();
                }))
                : "";

        private static bool CanConnect(int port)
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

        [Fact]
        public void ServiceStartsLoadsConnectionsListensAndStopsOnSigterm()
        {
            var root = RepoRoot();
            var build = Directory.GetFiles(Path.Combine(root, "004_EldeRix", "bin"), "EldeRix.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var work = Path.Combine(Path.GetTempPath(), "elderix-test-" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(work, "bin");
            Directory.CreateDirectory(bin);
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(build)))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));

            var configPath = Path.Combine(bin, "EldeRix.exe.config");
            var config = XDocument.Load(configPath);
            var settings = config.Root.Element("appSettings");
            void Set(string key, string value)
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            Set("DBName", DbName);
            Set("ConfigurationConnectionPort", ConfiguratorPort.ToString());
            Set("LogDirectory", Path.Combine(work, "Log"));
            config.Save(configPath);

            Sql("", $"DROP DATABASE IF EXISTS {DbName}; CREATE DATABASE {DbName} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
            Sql(DbName, File.ReadAllText(Path.Combine(root, "004_EldeRix", "db", "schema.sql")));
            string iguard = "\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\",\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":60,\"SendConnectedAtStarted\":true";
            string surgard = "\"$type\":\"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix\",\"KeepAliveTimeout\":30";
            string Row(uint id, string protocol, string setting, string values) =>
                $"({id},'{{{protocol},\"ConnectionSetting\":{{\"$type\":\"{setting}, EldeRix\",\"IsUsed\":true,{values}}}}}')";
            Sql(DbName, "INSERT INTO connections(id,type,protocol) VALUES (1,2,1),(2,1,18),(3,16,18),(4,64,1),(5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES " + string.Join(",",
                    Row(1, iguard, "EldeRix.TCP.Server.TCPServerConnectionSetting", $"\"Description\":\"i-Guard TCP\",\"Port\":{IGuardPort}"),
                    Row(2, surgard, "EldeRix.TCP.Client.TCPClientConnectionSetting", "\"Description\":\"Sur-Gard TCP\",\"IP\":\"127.0.0.1\",\"Port\":27002"),
                    Row(3, surgard, "EldeRix.Serial.SerialPortConnectionSetting", "\"Description\":\"Sur-Gard COM\",\"ComPortName\":\"ttyNone\",\"ComPortSpeed\":9600,\"DataBits\":8,\"StopBits\":1"),
                    Row(4, iguard, "EldeRix.Serial.CSD.CSDServerConnectionSetting", "\"Description\":\"i-Guard CSD\",\"Port\":\"ttyNone\""),
                    Row(5, "\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\",\"Servers\":[],\"Workplaces\":[]",
                        "EldeRix.Domain.DefaultConnectionSetting", "\"Description\":\"Macroscop\"")) + ";");

            var lockFile = Path.Combine(work, "elderix.lock");
            var statusFile = Path.Combine(work, "status");
            var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} -d:{bin} EldeRix.exe")
            {
                UseShellExecute = false, WorkingDirectory = bin
            };
            psi.EnvironmentVariables["LANG"] = "ru_RU.UTF-8";
            psi.EnvironmentVariables["MONO_SERVICE_STATUS_FILE"] = statusFile;
            var service = Process.Start(psi);
            try
            {
                var logDir = Path.Combine(work, "Log");
                Assert.True(WaitFor(() => ReadLog(logDir).Contains("Сервер запущен"), 60), ReadLog(logDir));
                // "Сервер запущен" may come before the connections' start tasks end.
                foreach (var port in new[] { ConfiguratorPort, IGuardPort })
                    Assert.True(WaitFor(() => CanConnect(port), 30), $"port {port} does not accept");
                Assert.Equal("4", File.ReadAllText(statusFile).Trim());

                var pid = File.ReadAllText(lockFile).Trim();
                Run("kill", "-TERM " + pid);
                Assert.True(service.WaitForExit(30000), "the service did not exit after SIGTERM");
                Assert.Contains("Остановка сервера", ReadLog(logDir));
                Assert.Equal("1", File.ReadAllText(statusFile).Trim());
                Assert.False(File.Exists(lockFile));
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill();
                service.WaitForExit();
                Directory.Delete(work, true);
            }
        }
    }
}
