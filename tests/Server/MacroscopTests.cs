using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldeRix.Protocols.Macroscop;
using EldeRix.Protocols.Macroscop.Messages;
using EldeRix.TCP.Web;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;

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

        [Fact]
        public void PollReachesConfiguratorAndEventCodeSwitchesRouteProfile()
        {
            ClientPcMessageHelper.Init();
            var root = RepoRoot();
            var work = TempFolder("elderix-macroscop-");
            // MacroscopEnabled is written into the config on top of the database, port and log
            // settings that CopyBuild always sets.
            var bin = CopyBuild(work, DbName, ConfiguratorPort, ("MacroscopEnabled", "true"));

            // Workplace 1 (by IP) has monitor 1 disabled, 8 (unknown to the video server) and 9 enabled; workplace 2 (by login) is the duplicate.
            CreateDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (1,2,1),(5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (1,'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\"," +
                "\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":0,\"SendConnectedAtStarted\":false,\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"i-Guard\",\"Port\":{IGuardPort}}}}}')," +
                "(5,'{\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\",\"Servers\":[{\"ID\":1,\"IP\":\"127.0.0.1\"," +
                $"\"Port\":{MacroscopPort},\"Login\":\"root\",\"Password\":\"секрет\",\"Description\":\"\",\"Note\":\"\"}}],\"Workplaces\":[" +
                "{\"ID\":1,\"IP\":\"127.0.0.1\",\"Login\":\"\",\"Description\":\"\",\"MonitorNumber\":[1,8,9],\"MonitorDescription\":[\"\",\"\",\"\"]," +
                "\"MonitorEnabled\":[false,true,true],\"UseLoginToRequest\":false,\"AutoincrementMonitorNumber\":false}," +
                "{\"ID\":2,\"IP\":\"\",\"Login\":\"op2\",\"Description\":\"\",\"MonitorNumber\":[1],\"MonitorDescription\":[\"\"]," +
                "\"MonitorEnabled\":[true],\"UseLoginToRequest\":true,\"AutoincrementMonitorNumber\":false}]," +
                "\"ConnectionSetting\":{\"$type\":\"EldeRix.Domain.DefaultConnectionSetting, EldeRix\",\"IsUsed\":true,\"Description\":\"Macroscop\"}}');" +
                "INSERT INTO transmitters(id,password) VALUES (101,1234);" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (7,12,101);" +
                "INSERT INTO macroscop_translations VALUES (7,5,1,2,0,'p-alarm');");

            var lockFile = Path.Combine(work, "elderix.lock");
            var record = Path.Combine(work, "setprofile.jsonl");
            var service = StartService(lockFile, bin);
            // Null until it is started inside try; finally checks for null before killing it.
            Process macroscop = null;
            try
            {
                // Init opens the i-Guard port once the DB answers ("Сервер запущен" may stay in the log's buffer).
                foreach (var port in new[] { ConfiguratorPort, IGuardPort })
                    Assert.True(WaitFor(() => CanConnect(port), 60), $"port {port}");
                using (var client = ConfiguratorSession.SignedInToService(ConfiguratorPort))
                {
                    // The video server comes up after the sign-in: the poll's change is pushed to the session.
                    macroscop = Start("python3", $"{Path.Combine(root, "stubs", "macroscop-server", "macroscop_server.py")} --port {MacroscopPort} " +
                        $"--login root --password секрет --version 3.1.0 --profile p-alarm=Тревога --profile p-day=День " +
                        $"--workplace 127.0.0.1=1,9 --workplace op2=1 --record {record}");
                    var change = client.ReadItem<Connections.ChangeMacroscop>(c => c.ServersVersions?.FirstOrDefault() == "3.1.0");
                    // One server is configured, and it must be reported as available.
                    Assert.True(change.ServersAvailable.Single());
                    Assert.Equal(new[] { "p-alarm:Тревога", "p-day:День" }, change.ClusterProfiles.Select(p => p[0] + ":" + p[1]));
                }

                // Code 302 is outside 100-199 and is sent first; 130 switches the route's profile, on monitor 9 after 8 is refused.
                Run("python3", $"{Path.Combine(root, "stubs", "iguard-transmitter", "iguard_transmitter.py")} 127.0.0.1 {IGuardPort} 101 1234 " +
                    "alarm=12,E,302 alarm=12,E,130");
                Assert.True(WaitFor(() => ReadShared(record).Split('\n').Count(l => l.Length > 0) >= 2, 15), ReadShared(record));
                // The extra second lets any late third line arrive, so the exact comparison below
                // would catch it.
                Thread.Sleep(1000);
                // Sorting makes the comparison independent of the order in which the two
                // workplaces were served.
                var lines = ReadShared(record).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);
                Assert.Equal(new[]
                {
                    "{\"workplace\": \"127.0.0.1\", \"monitor\": 9, \"profile\": \"p-alarm\"}",
                    "{\"workplace\": \"op2\", \"monitor\": 1, \"profile\": \"p-alarm\"}"
                }, lines);
            }
            finally
            {
                // The lock file holds the service's pid; SIGTERM lets it shut down before the
                // forced kill below.
                if (File.Exists(lockFile))
                    Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
                // The service gets 30 s to exit after SIGTERM before it is killed.
                if (!service.WaitForExit(30000))
                    service.Kill();
                if (macroscop != null && !macroscop.HasExited)
                    macroscop.Kill();
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void RotationEndsWhenNoMonitorsAnswerCanBeRead()
        {
            // A video server that writes its timestamps month first: no answer of it can be read.
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{MacroscopPort + 1}/");
            http.Start();
            // A background thread gives every request the same body while the listener is open,
            // and cannot keep the test process alive.
            new Thread(() =>
            {
                var answer = Encoding.UTF8.GetBytes("Timestamp: 12.14.2026 10:00:00\nError code: 0\nMessage: OK\n");
                while (http.IsListening)
                {
                    var context = http.GetContext();
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The rows go into a fresh database that this process's DBResource is then set to: one
            // server on the listener's port, and one workplace with monitors 1 and 2 and
            // AutoincrementMonitorNumber on.
            CreateAndUseDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (5,'{\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\"," +
                $"\"Servers\":[{{\"ID\":1,\"IP\":\"127.0.0.1\",\"Port\":{MacroscopPort + 1},\"Login\":\"root\",\"Password\":\"\"}}],\"Workplaces\":[" +
                "{\"ID\":1,\"IP\":\"127.0.0.1\",\"MonitorNumber\":[1,2],\"MonitorEnabled\":[true,true],\"AutoincrementMonitorNumber\":true}]," +
                "\"ConnectionSetting\":{\"$type\":\"EldeRix.Domain.DefaultConnectionSetting, EldeRix\",\"IsUsed\":true}}');" +
                "INSERT INTO macroscop_translations VALUES (7,5,1,0,0,'p-alarm');");
            // The stream belongs to connection 5, the row written above.
            var stream = new WebClientStreamResource(5, true);
            stream.Start();
            // Send runs on a worker task, so a send that never returns shows up as a failed timed
            // wait instead of a hung test.
            var send = Task.Run(() => new MacroscopProtocolV2(stream).Send(new MacroscopMessage(new MacroscopV2SetProfileMessage(7))));
            try
            {
                // The test passes if Send returns within 10 s, whatever it reports.
                Assert.True(send.Wait(10000), "Send did not return");
            }
            finally
            {
                // Closing in finally stops the listener even when the wait fails.
                http.Close();
            }
        }
    }
}
