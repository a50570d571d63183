using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EldeRix.Domain;
using EldeRix.Serial.CSD;
using TordeMex;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;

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

        private static Socket Call() => Connect(ModemCallPort, 20000);

        [Fact]
        public void ModemInitialisedCallCarriesAlarmNoCarrierEndsItAndNextCallIsAnswered()
        {
            ClientPcMessageHelper.Init();
            var root = RepoRoot();
            var work = TempFolder("elderix-csd-");
            var bin = CopyBuild(work, DbName, ConfiguratorPort);
            var logDir = Path.Combine(work, "Log");
            var tty = Path.Combine(work, "ttyModem0");
            var ptylines = Path.Combine(work, "libptylines.so");
            // The library is compiled into the temp folder on every run and reaches only the
            // service, through LD_PRELOAD below, so gcc must be on the path.
            Run("gcc", $"-shared -fPIC -O2 -o {ptylines} {Path.Combine(root, "stubs", "pty-lines", "ptylines.c")} -ldl");

            CreateDatabase(DbName,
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
            var service = StartService(lockFile, bin, ("LD_PRELOAD", ptylines));
            try
            {
                // The start line naming the pty shows the receiver is up; up to 60 s are allowed,
                // and on failure the whole log becomes the assertion message.
                Assert.True(WaitFor(() => ReadLogs(logDir).Contains($"Сервер запущен Port={tty}"), 60), ReadLogs(logDir));
                // The initialisation and signal-level lines are checked once the start line is
                // there, without a wait of their own.
                Assert.Contains("Модем инициализирован", ReadLogs(logDir));
                Assert.Contains("Уровень GSM сигнала 20", ReadLogs(logDir));

                // The session is signed in and loaded before the first call, so the call's events
                // reach it as pushes.
                using (var configurator = ConfiguratorSession.SignedInToService(ConfiguratorPort))
                {
                    var call = Call();
                    call.Send(Init(5002, 4321));
                    // Skip(5) drops the length, CRC and counter bytes of the answer frame, leaving
                    // its type 0x0C and a status byte; 0x00 is the accepted sign-in, while
                    // IGuardTests sees 0x01 for a wrong password.
                    Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(call).Skip(5));
                    call.Send(Alarm(1, 1, 130));
                    // The acknowledgement is a data-less frame of type 0x04 that repeats the
                    // alarm's counter, 1.
                    Assert.Equal(Frame(0x04, 1), Answer(call));
                    // ReadItem acknowledges every pushed list and returns the first Receive event,
                    // which must be the alarm mapped from transmitter 5002 to object 78.
                    var alarm = configurator.ReadItem<Events.Receive>();
                    Assert.Equal(78u, alarm.ObjectID);
                    Assert.Equal(130, (int)alarm.Code);

                    // the caller hangs up: NO CARRIER ends the call and the link is lost (code 350)
                    call.Close();
                    Assert.Equal(1, (int)configurator.ReadItem<Events.Receive>(e => e.Code == 350).Attribute);
                    Assert.Contains("Вызов завершен: NO CARRIER", ReadLogs(logDir));

                    // A second call on the same pty must be answered too, which shows the receiver
                    // went back to waiting after NO CARRIER.
                    var next = Call();
                    next.Send(Init(5002, 4321));
                    Assert.Equal(new byte[] { 0x0C, 0x00 }, Answer(next).Skip(5));
                    next.Close();
                }
                // Sql returns trimmed text, so the count is compared as "1": the alarm is stored
                // once, under connection 4.
                Assert.Equal("1", Sql(DbName, "SELECT COUNT(*) FROM events WHERE object_id=78 AND event_code=130 AND connection_id=4;"));

                // Stopping inside try lets a service that ignores SIGTERM fail the test; finally
                // still kills it either way.
                StopService(service, lockFile);
            }
            finally
            {
                KillIfRunning(service);
                Run("kill", "-TERM " + modem.Id);
                modem.WaitForExit(5000);
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// A call on a modem line, whose data and hang-up the test raises.
        /// </summary>
        private sealed class Line : ICSDConnection
        {
            /// <summary>
            /// Raised only by Receive, which hands the bytes to whichever stream subscribed.
            /// </summary>
            public event Action<byte[]> DataReceived;
            /// <summary>
            /// Raised only by HangUp, standing in for the caller dropping the line.
            /// </summary>
            public event Action Disconnected;
            /// <summary>
            /// Empty accessors drop every subscription, so these two events can never fire.
            /// </summary>
            public event Action Ring { add { } remove { } }
            public event Action<IConnection> IsStartedChanged { add { } remove { } }
            public ConnectionTypes Type => ConnectionTypes.CSDReceiver;
            public uint ID => 4;
            public string Address => "";
            public bool IsStarted => true;
            public bool IsUsed { get; set; }
            public byte GSMLevel => 0;
            public void Receive(params byte[] data) => DataReceived?.Invoke(data);
            public void HangUp() => Disconnected?.Invoke();
            /// <summary>
            /// Read always returns no bytes; data reaches a stream only through DataReceived.
            /// </summary>
            public byte[] Read(int timeout) => new byte[0];
            public void Write(byte[] buf) { }
            public void Disconnect() { }
            public void Start() { }
            public void Stop() { }
            public IStreamResource GetStreamResource(params object[] parameters) => null;
        }

        [Fact]
        public void ReadAfterAHangUpGetsEachByteOnce()
        {
            var line = new Line();
            var stream = new CSDStreamResource(4, line);
            // This first read has no callback and is never ended; it is left pending when the line
            // hangs up.
            stream.BeginRead(new byte[16], null, null);
            line.HangUp();
            // The pause gives the stream time to handle Disconnected before the next read starts.
            Thread.Sleep(100);
            var read = new TaskCompletionSource<int>();
            // The callback ends the read and passes its byte count out through the
            // TaskCompletionSource.
            stream.BeginRead(new byte[16], r => read.SetResult(stream.EndRead(r)), null);
            line.Receive(1, 2, 3);
            Assert.True(read.Task.Wait(5000));
            // The second read must report all 3 bytes that arrived after the hang-up.
            Assert.Equal(3, read.Task.Result);
        }

        [Fact]
        public void BoundedReadReturnsNoMoreThanItsSize()
        {
            var line = new Line();
            var stream = new CSDStreamResource(4, line);
            var read = new TaskCompletionSource<int>();
            // Buffer, offset 0 and count 2 leave room for only two bytes.
            stream.BeginRead(new byte[2], 0, 2, r => read.SetResult(stream.EndRead(r)), null);
            line.Receive(1, 2, 3);
            Assert.True(read.Task.Wait(5000));
            // Three bytes arrive, but the read must report 2, the count it was given.
            Assert.Equal(2, read.Task.Result);
        }
    }
}
