/*
 * Runs the built server as a real process in a scratch folder against a freshly made MariaDB
 * database, and checks its start, retry and stop only from outside: through its ports, its status
 * and lock files, its main.log and the database tables. The first test starts it with a wrong
 * database password and corrects the config file while it runs. It then signs in an i-Guard
 * transmitter and stops the service. The second test hides the objects table so initialisation
 * fails until the table is renamed back. Both tests kill any leftover process and delete the
 * folder in finally, even after a failed assertion.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static Tests.Server.ServerTestSupport;

namespace Tests.Server
{
    /// <summary>
    /// EldeRix started as users start it (mono-service, ru_RU.UTF-8) against its own MariaDB database on 127.0.0.1
    /// (user elderix/elderix) holding a connection row of each kind; started with a wrong database password that is
    /// corrected in EldeRix.exe.config while it runs; stopped with SIGTERM.
    /// </summary>
    public class ServiceStartTests
    {
        /// <summary>
        /// Both tests share this database, the configurator port and the i-Guard port; the i-Guard
        /// port is written into a connection row and then probed, so an accepted connection there
        /// shows that initialisation reached the connections.
        /// </summary>
        private const string DbName = "elderix_test_service";
        private const int ConfiguratorPort = 26565;
        private const int IGuardPort = 27001;

        [Fact]
        public void ServiceStartsLoadsConnectionsListensAndStopsOnSigterm()
        {
            var work = TempFolder("elderix-test-");
            // The copied build points at this database and configurator port, with DBPassword
            // overridden to "wrong"; the Replace on the config file below swaps that exact value
            // for the real password.
            var bin = CopyBuild(work, DbName, ConfiguratorPort, ("DBPassword", "wrong"));

            // The settings fragments are written without their outer braces so that Row can splice
            // the ConnectionSetting object in after them.
            string iguard = "\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\",\"ReconnectTimeout\":10,\"SendLostConnectionTimeout\":60,\"SendConnectedAtStarted\":true";
            string surgard = "\"$type\":\"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix\",\"KeepAliveTimeout\":30";
            // Row(5, …, "EldeRix.Domain.DefaultConnectionSetting",
            // "\"Description\":\"Macroscop\"") yields (5,'{<Macroscop
            // settings>,"ConnectionSetting":{"$type":"EldeRix.Domain.DefaultConnectionSetting,
            // EldeRix","IsUsed":true,"Description":"Macroscop"}}'); the tripled braces give one
            // literal brace next to an interpolation.
            string Row(uint id, string protocol, string setting, string values) =>
                $"({id},'{{{protocol},\"ConnectionSetting\":{{\"$type\":\"{setting}, EldeRix\",\"IsUsed\":true,{values}}}}}')";
            // One row per connection kind: i-Guard TCP server, Sur-Gard TCP client, Sur-Gard
            // serial, i-Guard CSD and Macroscop. Transmitter 101 with password 1234 carries
            // exactly one object (id 7, number 12), and the event count checked later depends on
            // that.
            CreateDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (1,2,1),(2,1,18),(3,16,18),(4,64,1),(5,128,20);" +
                "INSERT INTO connections_params(connection_id,params) VALUES " + string.Join(",",
                    Row(1, iguard, "EldeRix.TCP.Server.TCPServerConnectionSetting", $"\"Description\":\"i-Guard TCP\",\"Port\":{IGuardPort}"),
                    Row(2, surgard, "EldeRix.TCP.Client.TCPClientConnectionSetting", "\"Description\":\"Sur-Gard TCP\",\"IP\":\"127.0.0.1\",\"Port\":27002"),
                    Row(3, surgard, "EldeRix.Serial.SerialPortConnectionSetting", "\"Description\":\"Sur-Gard COM\",\"ComPortName\":\"ttyNone\",\"ComPortSpeed\":9600,\"DataBits\":8,\"StopBits\":1"),
                    Row(4, iguard, "EldeRix.Serial.CSD.CSDServerConnectionSetting", "\"Description\":\"i-Guard CSD\",\"Port\":\"ttyNone\""),
                    Row(5, "\"$type\":\"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix\",\"Servers\":[],\"Workplaces\":[]",
                        "EldeRix.Domain.DefaultConnectionSetting", "\"Description\":\"Macroscop\"")) + ";" +
                "INSERT INTO transmitters(id,password) VALUES (101,1234); INSERT INTO objects(id,object_num,transmitter_id) VALUES (7,12,101);");

            var lockFile = Path.Combine(work, "elderix.lock");
            var statusFile = Path.Combine(work, "status");
            // MONO_SERVICE_STATUS_FILE names the file the status checks read; the lock file is
            // both passed to StartService and checked to be gone after the stop.
            var service = StartService(lockFile, bin, ("MONO_SERVICE_STATUS_FILE", statusFile));
            try
            {
                var logDir = Path.Combine(work, "Log");
                // The configurator listens without the database; the checks fail until the password is corrected.
                Assert.True(WaitFor(() => CanConnect(ConfiguratorPort), 60), "the configurator port does not accept");
                // The config is rewritten only after this pause, so the service has first been
                // running with the wrong password.
                Thread.Sleep(1500);
                var configPath = Path.Combine(bin, "EldeRix.exe.config");
                // If the file does not contain exactly value="wrong", nothing changes and the wait
                // for the i-Guard port below times out, with main.log as the failure message.
                File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("value=\"wrong\"", "value=\"elderix\""));
                // Init opens the i-Guard port, then loads the transmitters ("Сервер запущен" may stay in the log's buffer).
                Assert.True(WaitFor(() => CanConnect(IGuardPort), 60), ReadLogs(logDir, "main.log"));
                Thread.Sleep(1000);
                // By the time the i-Guard port accepts and a second has passed, the status file
                // must hold 4.
                Assert.Equal("4", File.ReadAllText(statusFile).Trim());
                // SendConnectedAtStarted: the transmitter's first sign-in stores one link event per object.
                using (var transmitter = Connect(IGuardPort, 10000))
                {
                    // 101 and 1234 match the transmitter row inserted above, so the sign-in is
                    // accepted.
                    transmitter.Send(Init(101, 1234));
                    // Only the bytes after the first five of the answer are compared, and they
                    // must be 0x0C 0x00.
                    Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(transmitter).Skip(5));
                    // The first wait only proves that an event arrived; the pause and exact count
                    // that follow catch a second, late event for the single object.
                    Assert.True(WaitFor(() => Sql(DbName, "SELECT COUNT(*) FROM events WHERE event_code=350") != "0", 30));
                    Thread.Sleep(1000);
                    Assert.Equal("1", Sql(DbName, "SELECT COUNT(*) FROM events WHERE event_code=350"));
                }

                // The log texts are checked only after the stop, when the buffered "Сервер
                // запущен" line has had its chance to reach main.log.
                StopService(service, lockFile);
                Assert.Contains("Сервер запущен", ReadLogs(logDir, "main.log"));
                Assert.Contains("Остановка сервера", ReadLogs(logDir, "main.log"));
                // "Чтение всех подключений из БД" (reading all connections from the database) must
                // appear exactly once over the whole run, including the time spent with the wrong
                // password.
                Assert.Single(Regex.Matches(ReadLogs(logDir, "main.log"), "Чтение всех подключений из БД"));
                // After the stop the status file must hold 1 and the lock file must be removed.
                Assert.Equal("1", File.ReadAllText(statusFile).Trim());
                Assert.False(File.Exists(lockFile));
            }
            finally
            {
                // KillIfRunning covers an assertion failing before StopService, so no service
                // outlives the test and holds its ports.
                KillIfRunning(service);
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void InitThatFailsAfterStartingConnectionsIsRetriedFromScratch()
        {
            var work = TempFolder("elderix-test-");
            // There is no password override here, so the database is reachable from the start and
            // only the renamed table makes Init fail.
            var bin = CopyBuild(work, DbName, ConfiguratorPort);
            // Init starts the i-Guard server, then fails on reading the objects until their table is back.
            CreateDatabase(DbName, "INSERT INTO connections(id,type,protocol) VALUES (1,2,1); INSERT INTO connections_params VALUES (1," +
                "'{\"$type\":\"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix\",\"ConnectionSetting\":{\"$type\":" +
                $"\"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix\",\"IsUsed\":true,\"Port\":{IGuardPort}}}}}'); RENAME TABLE objects TO objects_away;");
            var lockFile = Path.Combine(work, "elderix.lock");
            var service = StartService(lockFile, bin);
            try
            {
                var logDir = Path.Combine(work, "Log");
                // At least two "Ошибка при инициализации" (initialisation error) lines show that
                // Init was retried after failing, not merely that it failed once.
                Assert.True(WaitFor(() => Regex.Matches(ReadLogs(logDir, "main.log"), "Ошибка при инициализации").Count >= 2, 60));
                Sql(DbName, "RENAME TABLE objects_away TO objects;");
                // Three seconds after the table is back, a retry is expected to have run to the
                // end before the stop.
                Thread.Sleep(3000);
                StopService(service, lockFile);
                Assert.Contains("Сервер запущен", ReadLogs(logDir, "main.log"));
                // Each failed attempt had already started the i-Guard server on the same port; a
                // "Подключение не запущено" (connection not started) line would mean a retry met a
                // connection left over from an earlier attempt.
                Assert.DoesNotContain("Подключение не запущено", ReadLogs(logDir, "main.log"));
            }
            finally
            {
                KillIfRunning(service);
                Directory.Delete(work, true);
            }
        }
    }
}
