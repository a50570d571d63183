/*
 * Round-trips configurator messages through SerializeMessage and DeserializeMessage and checks
 * that each comes back as the same class and the same MsgType instance, with its fields intact. A
 * list round-trip covers several message kinds and a null element in one array. An unknown MsgType
 * name must throw. The constructor registers the message kinds first, and xUnit builds a new
 * instance for each test.
 */
using System;
using Newtonsoft.Json;
using TordeMex;
using TordeMex.ConfigurationMessages;
using Xunit;

namespace Tests.Shared
{
    public class MessageSerializationTests
    {
        public MessageSerializationTests()
        {
            ClientPcMessageHelper.Init();
        }

        [Fact]
        public void ConfigurationMessageComesBackAsSameClassAndKind()
        {
            var info = new Auth.ClientInfo { Login = "admin", ClientVersion = new Version(1, 2, 3) };
            var infoBack = Assert.IsType<Auth.ClientInfo>(info.SerializeMessage().DeserializeMessage());
            // Assert.Same demands the same MsgType object, not an equal one.
            Assert.Same(ClientPcMessageType.AuthClientInfo, infoBack.MsgType);
            Assert.Equal(new Version(1, 2, 3), infoBack.ClientVersion);

            var success = new Answers.Success { Args = new object[] { 42u } };
            var successBack = Assert.IsType<Answers.Success>(success.SerializeMessage().DeserializeMessage());
            Assert.Same(ClientPcMessageType.SuccessAnswer, successBack.MsgType);
            // The uint 42 inside the object array comes back as a long, since Json.NET reads
            // untyped integers as Int64.
            Assert.Equal(42L, Assert.IsType<long>(successBack.Args[0]));
        }

        [Fact]
        public void MessagesListRestoresEveryElementKind()
        {
            // A Utc time with seconds lets the comparison below catch a lost Kind or a shifted
            // time.
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var list = new ClientPcMessagesList
            {
                Messages = new IClientPcMessage[]
                {
                    new Initialize.Begin(),
                    null,
                    new Events.Receive { ID = 5, EventTime = time },
                    new AlarmInfo.Add { ID = 1, Protocol = ProtocolTypes.IGuard },
                    new Connections.AddIGuardTCPServer("tcp", true) { Port = 5000 },
                }
            };

            var back = Assert.IsType<ClientPcMessagesList>(list.SerializeMessage().DeserializeMessage());

            Assert.Equal(list.Messages.Length, back.Messages.Length);
            // The null element must stay null and keep its place at index 1.
            Assert.Null(back.Messages[1]);
            for (int i = 0; i < list.Messages.Length; i++)
            {
                if (list.Messages[i] == null)
                    continue;
                Assert.IsType(list.Messages[i].GetType(), back.Messages[i]);
                Assert.Same(list.Messages[i].MsgType, back.Messages[i].MsgType);
            }
            Assert.Equal(time, ((Events.Receive)back.Messages[2]).EventTime);
            Assert.Equal(ProtocolTypes.IGuard, ((AlarmInfo.Add)back.Messages[3]).Protocol);
            var tcp = (Connections.AddIGuardTCPServer)back.Messages[4];
            Assert.True(tcp.IsUsed);
            Assert.Equal(5000, tcp.Port);
        }

        [Fact]
        public void UnknownKindThrows()
        {
            // A JSON object whose MsgType names no registered kind must throw
            // JsonSerializationException.
            Assert.Throws<JsonSerializationException>(() => "{\"MsgType\":\"NoSuchKind\"}".DeserializeMessage());
        }
    }
}
