using System.IO;
using Xunit;
using static Tests.Server.ServerTestSupport;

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

        [Fact]
        public void ServiceStartsLoadsConnectionsListensAndStopsOnSigterm()
        {
            var work = TempFolder("elderix-test-");
            var bin = CopyBuild(work, DbName, ConfiguratorPort);

            string iguard = "\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\",\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":60,\"SendConnectedAtStarted\":true";
            string surgard = "\"$type\":\"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix\",\"KeepAliveTimeout\":30";
            string Row(uint id, string protocol, string setting, string values) =>
                $"({id},'{{{protocol},\"ConnectionSetting\":{{\"$type\":\"{setting}, EldeRix\",\"IsUsed\":true,{values}}}}}')";
            CreateDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (1,2,1),(2,1,18),(3,16,18),(4,64,1),(5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES " + string.Join(",",
                    Row(1, iguard, "EldeRix.TCP.Server.TCPServerConnectionSetting", $"\"Description\":\"i-Guard TCP\",\"Port\":{IGuardPort}"),
                    Row(2, surgard, "EldeRix.TCP.Client.TCPClientConnectionSetting", "\"Description\":\"Sur-Gard TCP\",\"IP\":\"127.0.0.1\",\"Port\":27002"),
                    Row(3, surgard, "EldeRix.Serial.SerialPortConnectionSetting", "\"Description\":\"Sur-Gard COM\",\"ComPortName\":\"ttyNone\",\"ComPortSpeed\":9600,\"DataBits\":8,\"StopBits\":1"),
                    Row(4, iguard, "EldeRix.Serial.CSD.CSDServerConnectionSetting", "\"Description\":\"i-Guard CSD\",\"Port\":\"ttyNone\""),
                    Row(5, "\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\",\"Servers\":[],\"Workplaces\":[]",
                        "EldeRix.Domain.DefaultConnectionSetting", "\"Description\":\"Macroscop\"")) + ";");

            var lockFile = Path.Combine(work, "elderix.lock");
            var statusFile = Path.Combine(work, "status");
            var service = StartService(lockFile, bin, ("MONO_SERVICE_STATUS_FILE", statusFile));
            try
            {
                var logDir = Path.Combine(work, "Log");
                Assert.True(WaitFor(() => ReadLogs(logDir, "main.log").Contains("Сервер запущен"), 60), ReadLogs(logDir, "main.log"));
                // "Сервер запущен" may come before the connections' start tasks end.
                foreach (var port in new[] { ConfiguratorPort, IGuardPort })
                    Assert.True(WaitFor(() => CanConnect(port), 30), $"port {port} does not accept");
                Assert.Equal("4", File.ReadAllText(statusFile).Trim());

                StopService(service, lockFile);
                Assert.Contains("Остановка сервера", ReadLogs(logDir, "main.log"));
                Assert.Equal("1", File.ReadAllText(statusFile).Trim());
                Assert.False(File.Exists(lockFile));
            }
            finally
            {
                KillIfRunning(service);
                Directory.Delete(work, true);
            }
        }
    }
}
