using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EldeRix.DataBase;
using TordeMex.ConfigurationMessages;
using Xunit;
using static Tests.Server.ServerTestSupport;

namespace Tests.Server
{
    /// <summary>
    /// The server side of the configurator protocol on a real loopback socket, with 002's framing
    /// (ushort length + JSON out, int length + JSON in) and a MariaDB test database made from schema.sql.
    /// </summary>
    public class ConfiguratorTests : IDisposable
    {
        private const string DbName = "elderix_test_configurator";
        private ConfiguratorSession _session;

        public ConfiguratorTests()
        {
            ClientPcMessageHelper.Init();
            CreateAndUseDatabase(DbName);
            _session = ConfiguratorSession.InThisProcess();
        }

        public void Dispose() => _session.Dispose();

        [Fact]
        public void SeedUserSignsInLoadsAndAddsTransmitter()
        {
            var answer = Assert.IsType<Auth.AuthAnswer>(_session.SignIn("admin", "admin"));
            Assert.True(answer.Successful);
            Assert.Equal(new string('+', 18), answer.Access);

            _session.Write(new Initialize.Begin());
            _session.ReadItem<Initialize.End>();

            _session.Write(new Transmitters.Add { ID = 501, Password = 77, Description = "Склад", Handled = true, SimNumOne = "+7900" });
            Assert.IsType<Answers.Success>(_session.Read());
            var pushed = _session.ReadItem<Transmitters.Add>(t => t.ID == 501);
            Assert.Equal("Склад", pushed.Description);
            Assert.Equal(77u, DBResource.Instance.GetTransmitterInfo(501).Password);

            _session.Write(new Transmitters.Add { ID = 501, Description = "again" });
            Assert.False(string.IsNullOrEmpty(Assert.IsType<Answers.Error>(_session.Read()).Description));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndConnectionClosed()
        {
            var answer = Assert.IsType<Auth.AuthAnswer>(_session.SignIn("admin", "wrong"));
            Assert.False(answer.Successful);
            Assert.Null(_session.Read());
        }

        [Fact]
        public void AddedUserSignsInWithPasswordSentUnderLoginKey()
        {
            Assert.True(((Auth.AuthAnswer)_session.SignIn("admin", "admin")).Successful);
            byte[] loginKey;
            using (var sha = SHA256.Create())
                loginKey = sha.ComputeHash(Encoding.Default.GetBytes("oper")).Take(16).ToArray();
            _session.Write(new Users.AddUser { Login = "oper", Password = Encrypt("пароль1", loginKey) });
            Assert.IsType<Answers.Success>(_session.Read());
            _session.Dispose();

            _session = ConfiguratorSession.InThisProcess();
            Assert.True(Assert.IsType<Auth.AuthAnswer>(_session.SignIn("oper", "пароль1")).Successful);
        }
    }
}
