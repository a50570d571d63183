/*
 * Defines the user-management messages. GetInfo, BeginSendUsersInfo and EndSendUsersInfo carry no
 * data, only a message type. UserInfo and ChangeUser carry Permissions and Login. SetUserPassword,
 * AddUser and DeleteUser carry Login and, except for DeleteUser, Password. As in the transmitter
 * messages, each class keeps its weight in a private static field shared by all its instances,
 * which stays 0 until set.
 */
using JsonProtocolBase.JsonMessages;
using TordeMex;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public static class Users
    {
        /// <summary>
        /// Has no data properties, so only its type and weight tell it apart; BeginSendUsersInfo
        /// and EndSendUsersInfo are built the same way.
        /// </summary>
        public class GetInfo : IClientPcMessage
        {
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.GetUsersInfo;
        }

        public class BeginSendUsersInfo : IClientPcMessage
        {
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.BeginSendUsersInfo;
        }

        public class EndSendUsersInfo : IClientPcMessage
        {
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.EndSendUsersInfo;
        }

        /// <summary>
        /// The p-keys are numbered per class: here Login is p2, while in SetUserPassword, AddUser
        /// and DeleteUser it is p1, so the same key names different fields in different messages.
        /// </summary>
        public class UserInfo : IClientPcMessage
        {
            [JsonProperty(PropertyName="p1")]
            public string Permissions { get; set; }
            
            [JsonProperty(PropertyName="p2")]
            public string Login { get; set; }

            #region IClientPcMessage
            /// <summary>
            /// Virtual methods on a private static field, so ChangeUser overrides them against its
            /// own field and its weight stays apart from UserInfo's.
            /// </summary>
            private static int _weight;
            public virtual void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public virtual int GetStaticWeight()
            {
                return _weight;
            }
            public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.UserInfo;
            #endregion
        }

        /// <summary>
        /// Same JSON shape as AddUser, with p1 Login and p2 Password; only MsgType and the separate
        /// weight field distinguish the two classes.
        /// </summary>
        public class SetUserPassword : IClientPcMessage
        {
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            [JsonProperty(PropertyName="p1")]
            public string Login { get; set; }
            [JsonProperty(PropertyName = "p2")]
            public string Password { get; set; }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.SetUserPassword;
        }

        public class AddUser : IClientPcMessage
        {
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            [JsonProperty(PropertyName = "p1")]
            public string Login { get; set; }
            [JsonProperty(PropertyName = "p2")]
            public string Password { get; set; }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddUser;
        }

        /// <summary>
        /// Inherits Permissions and Login with their p1 and p2 keys, changing only the message type
        /// and keeping its own weight.
        /// </summary>
        public class ChangeUser : UserInfo
        {
            #region IClientPcMessage
            private static int _weight;
            public override void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public override int GetStaticWeight()
            {
                return _weight;
            }
            public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeUser;
            #endregion
        }

        /// <summary>
        /// Identifies the user by Login alone, under p1.
        /// </summary>
        public class DeleteUser : IClientPcMessage
        {
            [JsonProperty(PropertyName="p1")]
            public string Login { get; set; }

            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Getter-only with an initializer, so every DeleteUser reports DeleteUser and the
            /// value cannot be changed after construction.
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.DeleteUser;
        }
    }
}
