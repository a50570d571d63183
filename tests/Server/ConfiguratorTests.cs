/*
 * Integration tests that start the built server as a service on a freshly created and seeded
 * database. Session A sends configuration requests, and each test checks A's answer, the matching
 * push to session B and the stored rows. The fixture is shared by every test in the class, so all
 * tests use one service, one database and one pair of sessions. Each test therefore works on its
 * own IDs (7001, 55, 131, "oper") or on IDs the server returns, and B picks out its pushes by
 * predicate. Dispose stops the service and deletes the work folder, even when startup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TordeMex;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;
using Conn = TordeMex.ConfigurationMessages.Connections;

namespace Tests.Server
{
    /// <summary>
    /// EldeRix started once for the class as users start it (mono-service, MacroscopEnabled) on a database made from
    /// schema.sql with a transmitter, a connection, an object and two events; two sessions A and B signed in as admin.
    /// </summary>
    public sealed class ConfiguratorServiceFixture : IDisposable
    {
        /// <summary>
        /// The database name and the service port are also used by Sql, SignsIn and the sign-in
        /// sessions. The connection tests target ports 30466 to 30469 instead, so none of them
        /// reaches the service port.
        /// </summary>
        public const string DbName = "elderix_test_configurator_service";
        public const int Port = 30465;
        /// <summary>
        /// Holds the copied build and the lock file, and is deleted in Dispose.
        /// </summary>
        public readonly string Work = TempFolder("elderix-configurator-");
        private readonly string _lockFile;
        private readonly System.Diagnostics.Process _service;
        internal readonly ConfiguratorSession A, B;
        public readonly Auth.AuthAnswer AuthA;
        /// <summary>
        /// Every message of A's initial load, up to and including Initialize.End, is collected here
        /// and checked by the first test.
        /// </summary>
        public readonly List<IClientPcMessage> LoadA = new List<IClientPcMessage>();

        public ConfiguratorServiceFixture()
        {
            // Called before any session is opened or any message is written.
            ClientPcMessageHelper.Init();
            var bin = CopyBuild(Work, DbName, Port, ("MacroscopEnabled", "true"));
            CreateDatabase(DbName, "INSERT INTO transmitters(id,password) VALUES (7100,1);" +
                "INSERT INTO connections(id,type,protocol) VALUES (1,1,18);" +
                "INSERT INTO connections_params(connection_id,params) VALUES (1,'{\"$type\":\"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix\"," +
                "\"KeepAliveTimeout\":30,\"ConnectionSetting\":{\"$type\":\"EldeRix.TCP.Client.TCPClientConnectionSetting, EldeRix\"," +
                "\"IsUsed\":false,\"Description\":\"route\",\"IP\":\"127.0.0.1\",\"Port\":30469}}');" +
                "INSERT INTO objects(id,object_num,transmitter_id) VALUES (1,11,7100);" +
                "INSERT INTO events VALUES (1,1,1,'2024-05-01 10:00:00','2024-05-01 10:00:01',1,130,2,3)," +
                "(2,1,1,'2024-06-01 10:00:00','2024-06-01 10:00:01',1,130,2,3);" +
                "INSERT INTO translated_events VALUES (1,'2024-05-01 10:00:02',1,1);");
            // StartService and StopService both use this lock file to track the service process.
            _lockFile = Path.Combine(Work, "elderix.lock");
            _service = StartService(_lockFile, bin);
            try
            {
                // Waits until the port accepts connections and fails with "configurator port" if
                // it never does.
                Assert.True(WaitFor(() => CanConnect(Port), 60), "configurator port");
                A = ConfiguratorSession.ToService(Port);
                AuthA = Assert.IsType<Auth.AuthAnswer>(A.SignIn("admin", "admin"));
                // Reading the whole initial load here leaves A with nothing pending when the first
                // test runs.
                A.Write(new Initialize.Begin());
                A.ReadItem<IClientPcMessage>(m => { LoadA.Add(m); return m is Initialize.End; });
                B = ConfiguratorSession.SignedInToService(Port);
            }
            catch
            {
                // xUnit does not dispose a fixture whose constructor threw, so cleanup runs here
                // before rethrowing.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The null checks cover Dispose being called from the constructor before A or B
            // exists.
            A?.Dispose();
            B?.Dispose();
            try
            {
                StopService(_service, _lockFile);
            }
            finally
            {
                // Runs even when StopService throws, so no service process or temp folder is left
                // behind.
                KillIfRunning(_service);
                Directory.Delete(Work, true);
            }
        }
    }

    /// <summary>
    /// One request per job from session A: its answer, its push to session B and the database.
    /// </summary>
    public class ConfiguratorTests : IClassFixture<ConfiguratorServiceFixture>
    {
        private readonly ConfiguratorServiceFixture _f;
        private ConfiguratorSession A => _f.A;
        private ConfiguratorSession B => _f.B;

        public ConfiguratorTests(ConfiguratorServiceFixture fixture) => _f = fixture;

        /// <summary>
        /// Returns the query result as text with columns separated by tabs; for example,
        /// transmitter 7001 reads "77\tСклад\t+7900".
        /// </summary>
        private static string Sql(string sql) => ServerTestSupport.Sql(ConfiguratorServiceFixture.DbName, sql);

        /// <summary>
        /// The answer to a request; lists pushed meanwhile are acknowledged and skipped.
        /// </summary>
        private static IClientPcMessage Ask(ConfiguratorSession session, IClientPcMessage request)
        {
            session.Write(request);
            IClientPcMessage answer;
            // Lists that the server pushes before the answer are acknowledged and skipped. A null
            // read is not a list, so it ends the loop and is returned.
            while ((answer = session.Read()) is ClientPcMessagesList)
                session.Write(new Answers.Success());
            return answer;
        }

        private static void Succeeds(ConfiguratorSession session, IClientPcMessage request) =>
            Assert.IsType<Answers.Success>(Ask(session, request));

        /// <summary>
        /// The pushed items up to and including the first TEnd.
        /// </summary>
        private static List<IClientPcMessage> ItemsUpTo<TEnd>(ConfiguratorSession session)
        {
            var items = new List<IClientPcMessage>();
            // The stop condition is evaluated after the add, so the TEnd message itself is part of
            // the result.
            session.ReadItem<IClientPcMessage>(m => { items.Add(m); return m is TEnd; });
            return items;
        }

        [Fact]
        public void SignInGivesAllPermissionsAndInitialLoadComesInReferenceOrder()
        {
            Assert.True(_f.AuthA.Successful);
            // Admin's access string has 18 positions, all '+'.
            Assert.Equal(new string('+', 18), _f.AuthA.Access);
            var load = _f.LoadA;
            Assert.IsType<AlarmInfo.AlarmsGroups>(load.First());
            int conn = load.FindIndex(m => m is Conn.AddSurgardTCPClient c && c.ID == 1 && c.Port == 30469);
            int transmitter = load.FindIndex(m => m is Transmitters.Add t && t.ID == 7100);
            int obj = load.FindIndex(m => m is Objects.Add o && o.IDDB == 1 && o.TransmitterID == 7100);
            // Alarm groups come first, so the connection's index must be above 0. Each entity must
            // also arrive before anything that refers to it. On failure, the message lists the
            // MsgType of every loaded message.
            Assert.True(0 < conn && conn < transmitter && transmitter < obj, string.Join(",", load.Select(m => m.MsgType)));
            Assert.IsType<Initialize.End>(load.Last());
        }

        [Fact]
        public void TransmitterAddedChangedAndDeleted()
        {
            Succeeds(A, new Transmitters.Add { ID = 7001, Password = 77, Description = "Склад", Handled = true, SimNumOne = "+7900" });
            // The kind is checked along with the ID, so only the add push for 7001 matches.
            Assert.Equal("Склад", B.ReadItem<Transmitters.Add>(t => t.ID == 7001 && t.MsgType == ClientPcMessageType.AddTransmitter).Description);
            Assert.Equal("77\tСклад\t+7900", Sql("SELECT password, description, sim_num_one FROM transmitters WHERE id=7001"));
            // Adding the same ID again must be refused with a non-empty reason.
            Assert.False(string.IsNullOrEmpty(Assert.IsType<Answers.Error>(Ask(A, new Transmitters.Add { ID = 7001, Description = "again" })).Description));

            Succeeds(A, new Transmitters.Change { ID = 7001, Password = 78, Description = "Офис", Handled = false, SimNumOne = "+7901" });
            Assert.Equal(78u, B.ReadItem<Transmitters.Change>(t => t.ID == 7001).Password);
            // Handled=false is stored as 0.
            Assert.Equal("78\tОфис\t0", Sql("SELECT password, description, handled FROM transmitters WHERE id=7001"));

            Succeeds(A, new Transmitters.Delete { ID = 7001 });
            B.ReadItem<Transmitters.Delete>(t => t.ID == 7001);
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM transmitters WHERE id=7001"));
        }

        [Fact]
        public void ObjectAddedWithRouteToConnection()
        {
            // Route 1 is the connection seeded in the fixture.
            Succeeds(A, new Objects.Add { Number = 55, TransmitterID = 7100, Description = "Магазин", Handled = true, Routes = new uint[] { 1 } });
            var pushed = B.ReadItem<Objects.Add>(o => o.Number == 55 && o.MsgType == ClientPcMessageType.AddObject);
            Assert.Equal(new uint[] { 1 }, pushed.Routes);
            // IDDB is assigned by the server, so it is read from B's push.
            Assert.Equal("55\t7100\tМагазин", Sql($"SELECT object_num, transmitter_id, description FROM objects WHERE id={pushed.IDDB}"));
            // The route is stored as a translations_configurations row linking the object to
            // connection 1.
            Assert.Equal("1", Sql($"SELECT connection_id FROM translations_configurations WHERE object_id={pushed.IDDB}"));
        }

        /// <summary>
        /// The second value is the expected outcome of Start. "started" means Success and a push
        /// with IsStarted true, "not started" means Success and a push with IsStarted false, and
        /// "refused" means an Error answer.
        /// </summary>
        [Theory]
        [InlineData(ConnectionTypes.TCPServer, "started")]
        [InlineData(ConnectionTypes.CSDReceiver, "refused")]
        [InlineData(ConnectionTypes.TCPClient, "refused")]
        [InlineData(ConnectionTypes.COMClient, "not started")]
        [InlineData(ConnectionTypes.WebClient, "started")]
        public void ConnectionAddedChangedStartedStoppedAndDeleted(ConnectionTypes type, string start)
        {
            // The serial port path points into the work folder and is never created.
            var (add, change) = Messages(type, Path.Combine(_f.Work, "ttyMissing"));
            var answer = Assert.IsType<Answers.Success>(Ask(A, add));
            // The new connection's ID is the first argument of the Success answer.
            uint id = Convert.ToUInt32(answer.Args[0]);
            var pushed = B.ReadItem<Conn.Add>(c => c.ID == id);
            // The push must have the same concrete message class as the request.
            Assert.Equal(add.GetType(), pushed.GetType());
            Assert.False(pushed.IsStarted);
            // Type and protocol are stored as the integer values of their enums.
            Assert.Equal($"{(int)type}\t{(int)add.ProtocolType}", Sql($"SELECT type, protocol FROM connections WHERE id={id}"));

            // The change is aimed at the server-assigned ID and also marks the connection as used.
            change.ID = id;
            change.IsUsed = true;
            change.Description = "изменено";
            Succeeds(A, change);
            Assert.Equal(change.GetType(), B.ReadItem<Conn.Change>(c => c.ID == id && c.Description == "изменено").GetType());
            // Connection settings are stored as JSON in connections_params, so the new description
            // must appear there.
            Assert.Contains("\"Description\":\"изменено\"", Sql($"SELECT params FROM connections_params WHERE connection_id={id}"));

            // A start that fails on the spot is refused with its reason; otherwise the running state is pushed
            var started = Ask(A, new Conn.Start { ID = id });
            if (start == "refused")
                Assert.False(string.IsNullOrEmpty(Assert.IsType<Answers.Error>(started).Description));
            else
            {
                Assert.IsType<Answers.Success>(started);
                B.ReadItem<Conn.Change>(c => c.ID == id && c.IsStarted == (start == "started"));
            }
            // Stop must succeed and push IsStarted false even when Start was refused.
            Succeeds(A, new Conn.Stop { ID = id });
            B.ReadItem<Conn.Change>(c => c.ID == id && !c.IsStarted);

            Succeeds(A, new Conn.Delete { ID = id });
            B.ReadItem<Conn.Delete>(c => c.ID == id);
            // Deleting a connection only sets enabled to 0; the row itself remains.
            Assert.Equal("0", Sql($"SELECT enabled FROM connections WHERE id={id}"));
        }

        /// <summary>
        /// What the client sends for each kind (a TCP port nobody listens on, a serial port that is missing).
        /// </summary>
        private static (Conn.Add, Conn.Change) Messages(ConnectionTypes type, string missing)
        {
            // Ports 30466 to 30468 differ from the service port and from the seeded connection's
            // 30469.
            switch (type)
            {
                case ConnectionTypes.TCPServer:
                    return (new Conn.AddIGuardTCPServer("i-Guard", false) { Port = 30466, ReconnectTimeout = 10 },
                        new Conn.ChangeIGuardTCPServer { Port = 30466, ReconnectTimeout = 20 });
                case ConnectionTypes.CSDReceiver:
                    return (new Conn.AddIGuardCSDReceiver("CSD", false) { Port = missing, ReconnectTimeout = 10 },
                        new Conn.ChangeIGuardCSDReceiver { Port = missing, ReconnectTimeout = 20 });
                case ConnectionTypes.TCPClient:
                    return (new Conn.AddSurgardTCPClient("Sur-Gard", false) { IP = "127.0.0.1", Port = 30467, KeepAliveTimeout = 30 },
                        new Conn.ChangeSurgardTcpClient { IP = "127.0.0.1", Port = 30467, KeepAliveTimeout = 20 });
                case ConnectionTypes.COMClient:
                    return (new Conn.AddSurgardCOMClient("COM", false) { Port = missing, BaudRate = 9600, DataBits = 8, StopBits = 1, KeepAliveTimeout = 30 },
                        new Conn.ChangeSurgardComClient { Port = missing, BaudRate = 19200, DataBits = 8, StopBits = 1, KeepAliveTimeout = 20 });
                default:
                    var add = new Conn.AddMacroscop("Macroscop", false, 1, 1)
                    {
                        ServersIP = new[] { "127.0.0.1" }, ServersPorts = new ushort[] { 30468 }, ServersLogins = new[] { "root" },
                        ServersPasswords = new[] { "" }, ServersDescriptions = new[] { "" }, ServersNotes = new[] { "" },
                        WorkplaceIP = new[] { "127.0.0.1" }, WorkplaceLogins = new[] { "" }, WorkplaceDescriptions = new[] { "" },
                        WorkplaceMonitorNumbers = new[] { new ushort[] { 1 } }, WorkplaceMonitorDescriptions = new[] { new[] { "" } },
                        WorkplaceMonitorEnabled = new[] { new[] { true } }
                    };
                    // The ID arrays have length 1 to match the single server and single workplace
                    // in the add.
                    var change = new Conn.ChangeMacroscop { ServersID = new uint[1], WorkplacesID = new uint[1] };
                    // Every Servers* or Workplace* property the change leaves null is copied from
                    // the add's property of the same name, so the change resends the same lists.
                    // AddMacroscop must have a property with each of those names.
                    foreach (var p in typeof(Conn.ChangeMacroscop).GetProperties().Where(p => p.Name.StartsWith("Servers") || p.Name.StartsWith("Workplace")))
                        if (p.GetValue(change) == null)
                            p.SetValue(change, typeof(Conn.AddMacroscop).GetProperty(p.Name).GetValue(add));
                    return (add, change);
            }
        }

        [Fact]
        public void AlarmDescriptionAddedChangedAndDeleted()
        {
            // The description is for code 131, attribute 1, in group 1.
            Succeeds(A, new AlarmInfo.Add { Protocol = ProtocolTypes.IGuard, Code = 131, Attribute = 1, Description = "Пожар", Color = "#FF0000", GroupsID = new uint[] { 1 } });
            uint id = B.ReadItem<AlarmInfo.Add>(d => d.Code == 131 && d.MsgType == ClientPcMessageType.AddAlarmInfo).ID;
            Assert.Equal("131\t1\tПожар\t#FF0000\t1", Sql($"SELECT code, attribute, description, color, groups_id FROM events_descriptions WHERE id={id}"));

            Succeeds(A, new AlarmInfo.Change { ID = id, Protocol = ProtocolTypes.IGuard, Code = 131, Attribute = 1, Description = "Дым", Color = "#00FF00", GroupsID = new uint[] { 1, 3 } });
            // The groups go out as an array and are stored as the text "1,3".
            Assert.Equal(new uint[] { 1, 3 }, B.ReadItem<AlarmInfo.Change>(d => d.ID == id).GroupsID);
            Assert.Equal("Дым\t#00FF00\t1,3", Sql($"SELECT description, color, groups_id FROM events_descriptions WHERE id={id}"));

            Succeeds(A, new AlarmInfo.Delete { ID = id });
            B.ReadItem<AlarmInfo.Delete>(d => d.ID == id);
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM events_descriptions WHERE id={id}"));
        }

        /// <summary>
        /// The key is the first 16 bytes of the SHA-256 of the login, with the login encoded in
        /// Encoding.Default. Encrypt uses that key to produce the password value that AddUser and
        /// SetUserPassword send.
        /// </summary>
        private static string LoginEncrypted(string login, string password)
        {
            using (var sha = SHA256.Create())
                return Encrypt(password, sha.ComputeHash(Encoding.Default.GetBytes(login)).Take(16).ToArray());
        }

        private static bool SignsIn(string login, string password)
        {
            // Each sign-in attempt uses a new session, which is disposed afterwards.
            using (var session = ConfiguratorSession.ToService(ConfiguratorServiceFixture.Port))
                return Assert.IsType<Auth.AuthAnswer>(session.SignIn(login, password)).Successful;
        }

        private Users.UserInfo[] UsersSeenByB()
        {
            Succeeds(B, new Users.GetInfo());
            // GetInfo is answered with Success, followed by UserInfo items up to EndSendUsersInfo.
            return ItemsUpTo<Users.EndSendUsersInfo>(B).OfType<Users.UserInfo>().ToArray();
        }

        [Fact]
        public void UserAddedGivenPermissionsNewPasswordAndDeleted()
        {
            Succeeds(A, new Users.AddUser { Login = "oper", Password = LoginEncrypted("oper", "пароль1") });
            Assert.True(SignsIn("oper", "пароль1"));
            Assert.Equal("1", Sql("SELECT COUNT(*) FROM users WHERE login='oper'"));

            // The string has 18 positions, and only the second one is denied.
            var permissions = "+-" + new string('+', 16);
            Succeeds(A, new Users.ChangeUser { Login = "oper", Permissions = permissions });
            Assert.Equal(permissions, UsersSeenByB().Single(u => u.Login == "oper").Permissions);
            Assert.Equal(permissions, Sql("SELECT permissions FROM users WHERE login='oper'"));

            Succeeds(A, new Users.SetUserPassword { Login = "oper", Password = LoginEncrypted("oper", "пароль2") });
            using (var refused = ConfiguratorSession.ToService(ConfiguratorServiceFixture.Port))
            {
                Assert.False(Assert.IsType<Auth.AuthAnswer>(refused.SignIn("oper", "пароль1")).Successful);
                // After the refused sign-in, the next read is expected to return null.
                Assert.Null(refused.Read());
            }
            Assert.True(SignsIn("oper", "пароль2"));

            Succeeds(A, new Users.DeleteUser { Login = "oper" });
            Assert.DoesNotContain(UsersSeenByB(), u => u.Login == "oper");
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM users WHERE login='oper'"));
        }

        [Fact]
        public void ArchiveOfPeriodCarriesEventWithItsForwardingRecords()
        {
            // The period covers only the first seeded event for object 1, and the empty code
            // filter adds no code condition of its own.
            Succeeds(A, new Events.GetAlarmsArchive
            {
                ObjectID = 1, UsePeriod = true, BeginPeriod = new DateTime(2024, 4, 1), EndPeriod = new DateTime(2024, 5, 31),
                FiltersOnCodes = new List<Tuple<uint, uint>>()
            });
            var items = ItemsUpTo<Events.EndSendArchive>(A);
            // The messages before BeginSendArchive are skipped. The archive's last message is the
            // end marker, so Take(Count - 1) leaves exactly the items.
            var archive = items.Skip(items.FindIndex(m => m is Events.BeginSendArchive) + 1).ToList();
            var item = Assert.IsType<Events.ArchiveItem>(Assert.Single(archive.Take(archive.Count - 1)));
            // ReceiveTime is the second timestamp of seeded event 1.
            Assert.Equal((1u, 11u, 130u, new DateTime(2024, 5, 1, 10, 0, 1)), (item.ID, item.ObjectNum, item.Code, item.ReceiveTime));
            var sended = Assert.Single(item.SendedInfo);
            // The single forwarding record comes from the seeded translated_events row over
            // connection 1.
            Assert.Equal((1u, 1u, TranslatedMsgStatus.Success), (sended.ID, sended.SendedConnectionID, sended.Status));
        }
    }
}
