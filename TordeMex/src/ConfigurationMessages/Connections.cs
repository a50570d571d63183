using System;
using TordeMex.Converters;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace TordeMex.ConfigurationMessages
{
	/// <summary>
	///     Класс команд для взаимодействия с подключениями
	/// </summary>
	public static class Connections
	{
		/// <summary>
		///     Базовый класс для команды добавления подключения
		/// </summary>
		public abstract class Add : IClientPcMessage
		{
			/// <summary>
			/// One weight is stored per class, not per instance, so every instance of a class
			/// shares it. Each class that hides these methods with "new" keeps its own separate
			/// field. A call through a variable typed as Add reaches this field, not the derived
			/// one.
			/// </summary>
			private static Int32 _weight;

			/// <summary>
			/// Overwrites the weight for all Add instances. The last call wins.
			/// </summary>
			public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			/// ID has no JsonProperty attribute, so Newtonsoft.Json uses the property name "ID" as
			/// its key.
			/// </summary>
			public UInt32 ID { get; set; }

			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			[JsonProperty("pPT")]
			public abstract ProtocolTypes ProtocolType { get; }

			/// <summary>
			///     Тип подключения
			/// </summary>
			[JsonProperty("pCT")]
			public abstract ConnectionTypes Type { get; }


			/// <summary>
			///     Признак необходимости запуска подключения
			/// </summary>
			[JsonProperty("p1")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean IsStarted { get; set; }

			/// <summary>
			///     Признак использования подключения
			/// </summary>
			[JsonProperty("p2")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean IsUsed { get; protected set; }

			/// <summary>
			///     Описание
			/// </summary>
			[JsonProperty("p3")]
			public String Description { get; protected set; }


			/// <summary>
			///     Тип сообщения
			/// </summary>
			public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddConnection;
		}

		/// <summary>
		/// Sets the key range p4..p6 for the IGuard variants of Add. Derived classes start their
		/// own keys at p7 so they do not clash.
		/// </summary>
		public abstract class AddIGuard : Add
		{
			/// <summary>
			///     Тайм-аут переподключения
			/// </summary>
			[JsonProperty("p4")]
			public Int32 ReconnectTimeout { get; set; }

			/// <summary>
			///     Тайм-аут отправки состояния потери связи
			/// </summary>
			[JsonProperty("p5")]
			public Int32 SendLostConnectTimeout { get; set; }

			/// <summary>
			///     Признак необходимости отправки состояния соединения при запуске
			/// </summary>
			[JsonProperty("p6")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean SendConnectedAtStart { get; set; }


			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			[JsonProperty("pPT")]
			public override ProtocolTypes ProtocolType { get; } = ProtocolTypes.IGuard;
		}


		/// <summary>
		/// This hides the base weight methods rather than overriding them. The class's own _weight
		/// is used only when the static type of the variable is AddIGuardTCPServer.
		/// </summary>
		public class AddIGuardTCPServer : AddIGuard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddIGuardTcpServer;

			/// <summary>
			///     Тип подключения
			/// </summary>
			[JsonProperty("pCT")]
			public override ConnectionTypes Type { get; } = ConnectionTypes.TCPServer;


			public AddIGuardTCPServer()
			{
			}

			/// <summary>
			/// The Description and IsUsed setters are protected, so this constructor is the only
			/// way outside code can set them. A parameterless construction leaves Description null
			/// and IsUsed false.
			/// </summary>
			public AddIGuardTCPServer(String description, Boolean isUsed)
			{
				Description = description;
				IsUsed = isUsed;
			}


			/// <summary>
			///     Порт подключения
			/// </summary>
			[JsonProperty("p7")]
			public Int32 Port { get; set; }
		}

		/// <summary>
		/// Uses the same key p7 for Port as AddIGuardTCPServer, but here Port is a string. A reader
		/// must pick the class from MsgType or pCT before it reads p7.
		/// </summary>
		public class AddIGuardCSDReceiver : AddIGuard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddIGuardCsdReceiver;

			/// <summary>
			///     Тип подключения
			/// </summary>
			[JsonProperty("pCT")]
			public override ConnectionTypes Type { get; } = ConnectionTypes.CSDReceiver;


			public AddIGuardCSDReceiver()
			{
			}

			/// <summary>
			/// The Description and IsUsed setters are protected, so outside code can set them only
			/// through this constructor.
			/// </summary>
			public AddIGuardCSDReceiver(String description, Boolean isUsed)
			{
				Description = description;
				IsUsed = isUsed;
			}


			/// <summary>
			///     Порт подключения
			/// </summary>
			[JsonProperty("p7")]
			public String Port { get; set; }
		}

		/// <summary>
		/// Surgard variants use p4 for KeepAliveTimeout. Their own fields start at p5, which
		/// overlaps the key numbers the IGuard variants use for other meanings.
		/// </summary>
		public abstract class AddSurgard : Add
		{
			/// <summary>
			///     Тайм-аут отправки пакета "тест линии"
			/// </summary>
			[JsonProperty("p4")]
			public Int32 KeepAliveTimeout { get; set; }


			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			[JsonProperty("pPT")]
			public override ProtocolTypes ProtocolType { get; } = ProtocolTypes.Surgard;
		}


		/// <summary>
		/// This hides the base weight methods. The separate field is reached only through an
		/// AddSurgardTCPClient-typed reference.
		/// </summary>
		public class AddSurgardTCPClient : AddSurgard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddSurgardTcpClient;

			/// <summary>
			///     Тип подключения
			/// </summary>
			public override ConnectionTypes Type { get; } = ConnectionTypes.TCPClient;


			public AddSurgardTCPClient()
			{
			}

			public AddSurgardTCPClient(String description, Boolean isUsed)
			{
				Description = description;
				IsUsed = isUsed;
			}


			/// <summary>
			///     Порт удаленного хоста
			/// </summary>
			[JsonProperty("p5")]
			public Int32 Port { get; set; }

			/// <summary>
			/// The key p6 here holds an IP string. In AddSurgardCOMClient the same key holds
			/// BaudRate as a number.
			/// </summary>
			[JsonProperty("p6")]
			public String IP { get; set; }
		}


		/// <summary>
		/// This hides the base weight methods. The separate field is reached only through an
		/// AddSurgardCOMClient-typed reference.
		/// </summary>
		public class AddSurgardCOMClient : AddSurgard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddSurgardComClient;

			/// <summary>
			///     Тип подключения
			/// </summary>
			public override ConnectionTypes Type { get; } = ConnectionTypes.COMClient;


			public AddSurgardCOMClient()
			{
			}

			/// <summary>
			/// The Description and IsUsed setters are protected, so outside code can set them only
			/// through this constructor.
			/// </summary>
			public AddSurgardCOMClient(String description, Boolean isUsed)
			{
				Description = description;
				IsUsed = isUsed;
			}


			/// <summary>
			///     Имя COM-порта
			/// </summary>
			[JsonProperty("p5")]
			public String Port { get; set; }

			/// <summary>
			///     Скорость подключения к COM-порту
			/// </summary>
			[JsonProperty("p6")]
			public Int32 BaudRate { get; set; }

			/// <summary>
			///     Длина данных
			/// </summary>
			[JsonProperty("p7")]
			public Int32 DataBits { get; set; }

			/// <summary>
			///     Количество стоп-бит
			/// </summary>
			[JsonProperty("p8")]
			public Int32 StopBits { get; set; }
		}


		/// <summary>
		/// Describes a Macroscop link as parallel arrays. Index i in every Servers* array refers to
		/// the same video server, and index j in every Workplace* array refers to the same
		/// workplace.
		/// </summary>
		public class AddMacroscop : Add
		{
			private static Int32 _weight;

			/// <summary>
			/// Stores double the given value. For example, w = 3 is stored and returned as 6. A
			/// later GetStaticWeight does not divide it back.
			/// </summary>
			new public void SetStaticWeight(Int32 w)
			{
				_weight = w*2;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     IP-адреса видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p4")]
			[ArrayLengthProperty(5)]
			public String[] ServersIP { get; set; }

			/// <summary>
			///     Порты видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p5")]
			[ArrayLengthProperty(5)]
			public UInt16[] ServersPorts { get; set; }

			/// <summary>
			///     Логины видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p6")]
			[ArrayLengthProperty(5)]
			public String[] ServersLogins { get; set; }

			/// <summary>
			///     Пароли видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p7")]
			[ArrayLengthProperty(5)]
			public String[] ServersPasswords { get; set; }

			/// <summary>
			///     Описания серверов Macroscop
			/// </summary>
			[JsonProperty("p8")]
			[ArrayLengthProperty(5)]
			public String[] ServersDescriptions { get; set; }

			/// <summary>
			///     Пометки видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p9")]
			[ArrayLengthProperty(5)]
			public String[] ServersNotes { get; set; }


			/// <summary>
			///     IP-адреса клиентов Macroscop
			/// </summary>
			[JsonProperty("p10")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceIP { get; set; }

			/// <summary>
			///     Логины для авторизации на сервере Macroscop
			/// </summary>
			[JsonProperty("p11")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceLogins { get; set; }

			/// <summary>
			///     Описания клиентов
			/// </summary>
			[JsonProperty("p12")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceDescriptions { get; set; }

			/// <summary>
			///     Номера видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p13")]
			[ArrayLengthProperty(6)]
			public UInt16[][] WorkplaceMonitorNumbers { get; set; }

			/// <summary>
			///     Описания видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p14")]
			[ArrayLengthProperty(6)]
			public String[][] WorkplaceMonitorDescriptions { get; set; }

			/// <summary>
			///     Использование видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p15")]
			[ArrayLengthProperty(6)]
			public Boolean[][] WorkplaceMonitorEnabled { get; set; }

			/// <summary>
			///     Использование логина для запроса видеопотока
			/// </summary>
			[JsonProperty("p16")]
			[ArrayLengthProperty(6)]
			public Boolean[] WorkplaceUseLoginToRequest { get; set; }

			/// <summary>
			///     Автоматическое увеличение номера видеомонитора
			/// </summary>
			[JsonProperty("p17")]
			[ArrayLengthProperty(6)]
			public Boolean[] WorkplaceAutoIncrementMonitor { get; set; }

			/// <summary>
			///     Версии видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p18")]
			[ArrayLengthProperty(5)]
			public String[] ServersVersions { get; set; }

			/// <summary>
			///     Признак доступности видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p19")]
			[ArrayLengthProperty(5)]
			public Boolean[] ServersAvailable { get; set; }

			/// <summary>
			///     Профили кластера видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p20")]
			[ArrayLengthProperty(10)]
			public String[][] ClusterProfiles { get; set; }

			/// <summary>
			///     Идентификаторы записей видеосерверов
			/// </summary>
			[JsonProperty("p21")]
			[ArrayLengthProperty(5)]
			public UInt32[] ServersID { get; set; }

			/// <summary>
			///     Идентификаторы записей видеоистов
			/// </summary>
			[JsonProperty("p22")]
			[ArrayLengthProperty(5)]
			public UInt32[] WorkplacesID { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddMacroscopClient;

			/// <summary>
			///     Тип подключения
			/// </summary>
			public override ConnectionTypes Type { get; } = ConnectionTypes.WebClient;

			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			public override ProtocolTypes ProtocolType { get; } = ProtocolTypes.Macroscop;

			/// <summary>
			/// Every array stays null, so the serialized message carries null for p4..p22.
			/// </summary>
			public AddMacroscop()
			{
			}

			public AddMacroscop(String description, bool isUsed)
			{
				Description = description;
				IsUsed = isUsed;
			}

			/// <summary>
			/// Allocates each Servers* array with serversCount slots and each Workplace* array with
			/// wpCount slots, so the parallel arrays start aligned.
			/// </summary>
			public AddMacroscop(String description, bool isUsed, int serversCount, int wpCount)
			{
				Description = description;
				IsUsed = isUsed;
				ServersID = new UInt32[serversCount];
				ServersIP = new String[serversCount];
				ServersPorts = new UInt16[serversCount];
				ServersLogins = new String[serversCount];
				ServersPasswords = new String[serversCount];
				ServersDescriptions = new String[serversCount];
				ServersNotes = new String[serversCount];
				ServersVersions = new String[serversCount];
				ServersAvailable = new Boolean[serversCount];
				WorkplacesID = new UInt32[wpCount];
				WorkplaceIP = new String[wpCount];
				WorkplaceLogins = new String[wpCount];
				WorkplaceDescriptions = new String[wpCount];
				// Only the outer array is created here. Each workplace's monitor list must be
				// assigned before it can be indexed.
				WorkplaceMonitorNumbers = new UInt16[wpCount][];
				WorkplaceMonitorDescriptions = new String[wpCount][];
				WorkplaceMonitorEnabled = new Boolean[wpCount][];
				WorkplaceUseLoginToRequest = new Boolean[wpCount];
				WorkplaceAutoIncrementMonitor = new Boolean[wpCount];
			}
		}


		/// <summary>
		/// Identifies the connection only by ID. No other fields are sent.
		/// </summary>
		public class Delete : IClientPcMessage
		{
			private static Int32 _weight;

			public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			public Int32 GetStaticWeight()
			{
				return _weight;
			}

			public UInt32 ID { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public ClientPcMessageType MsgType { get; } = ClientPcMessageType.DeleteConnection;
		}


		/// <summary>
		/// Change puts its keys in a different order from Add: protocol and type go under p1/p2
		/// instead of pPT/pCT, and IsStarted, IsUsed and Description move to p3..p5. A payload
		/// built from an Add class does not map onto a Change class.
		/// </summary>
		public abstract class Change : IClientPcMessage
		{
			/// <summary>
			/// This is a separate weight field from Add's. Change subclasses hide it with their own
			/// fields.
			/// </summary>
			private static Int32 _weight;

			public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			/// ID has no JsonProperty attribute, so its key is "ID".
			/// </summary>
			public UInt32 ID { get; set; }

			/// <summary>
			///     Признак необходимости запуска подключения
			/// </summary>
			[JsonProperty("p3")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean IsStarted { get; set; }

			/// <summary>
			///     Признак использования подключения
			/// </summary>
			[JsonProperty("p4")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean IsUsed { get; set; }

			/// <summary>
			///     Описание
			/// </summary>
			[JsonProperty("p5")]
			public String Description { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeConnection;

			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			[JsonProperty("p1")]
			public abstract ProtocolTypes ProtocolType { get; set; }

			/// <summary>
			///     Тип подключения
			/// </summary>
			[JsonProperty("p2")]
			public abstract ConnectionTypes Type { get; set; }
		}


		/// <summary>
		/// IGuard-specific fields use p6..p8. Subclasses start at p9.
		/// </summary>
		public abstract class ChangeIGuard : Change
		{
			/// <summary>
			///     Тайм-аут переподключения
			/// </summary>
			[JsonProperty("p6")]
			public Int32 ReconnectTimeout { get; set; }

			/// <summary>
			///     Тайм-аут отправки состояния потери связи
			/// </summary>
			[JsonProperty("p7")]
			public Int32 SendLostConnectTimeout { get; set; }

			/// <summary>
			///     Признак необходимости отправки состояния соединения при запуске
			/// </summary>
			[JsonProperty("p8")]
			[JsonConverter(typeof(BoolConverter))]
			public Boolean SendConnectedAtStart { get; set; }

			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			override public ProtocolTypes ProtocolType { get; set; } = ProtocolTypes.IGuard;
		}


		/// <summary>
		/// This hides the base weight methods. The separate field is reached only through a
		/// ChangeIGuardTCPServer-typed reference.
		/// </summary>
		public class ChangeIGuardTCPServer : ChangeIGuard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Порт подключения
			/// </summary>
			[JsonProperty("p9")]
			public Int32 Port { get; set; }


			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeIGuardTCPServer;

			/// <summary>
			///     Тип подключения
			/// </summary>
			override public ConnectionTypes Type { get; set; } = ConnectionTypes.TCPServer;
		}

		/// <summary>
		/// Port is a string under p9 here, while ChangeIGuardTCPServer uses the same key for an
		/// Int32.
		/// </summary>
		public class ChangeIGuardCSDReceiver : ChangeIGuard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Порт подключения
			/// </summary>
			[JsonProperty("p9")]
			public String Port { get; set; }


			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeIGuardCSDReceiver;

			/// <summary>
			///     Тип подключения
			/// </summary>
			override public ConnectionTypes Type { get; set; } = ConnectionTypes.CSDReceiver;
		}

		/// <summary>
		/// KeepAliveTimeout takes p6. Subclasses start at p7.
		/// </summary>
		public abstract class ChangeSurgard : Change
		{
			/// <summary>
			///     Тайм-аут отправки пакета "тест линии"
			/// </summary>
			[JsonProperty("p6")]
			public Int32 KeepAliveTimeout { get; set; }


			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			override public ProtocolTypes ProtocolType { get; set; } = ProtocolTypes.Surgard;
		}

		/// <summary>
		/// The key order here is IP then Port (p7, p8). AddSurgardTCPClient uses Port then IP (p5,
		/// p6).
		/// </summary>
		public class ChangeSurgardTcpClient : ChangeSurgard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     IP-адрес удаленного хоста
			/// </summary>
			[JsonProperty("p7")]
			public String IP { get; set; }

			/// <summary>
			///     Порт удаленного хоста
			/// </summary>
			[JsonProperty("p8")]
			public Int32 Port { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeSurgardTcpClient;

			/// <summary>
			///     Тип подключения
			/// </summary>
			override public ConnectionTypes Type { get; set; } = ConnectionTypes.TCPClient;
		}

		/// <summary>
		/// The serial settings follow the same order as AddSurgardCOMClient, but each key is
		/// shifted by two (p7..p10 instead of p5..p8).
		/// </summary>
		public class ChangeSurgardComClient : ChangeSurgard
		{
			private static Int32 _weight;

			new public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     Имя COM-порта
			/// </summary>
			[JsonProperty("p7")]
			public String Port { get; set; }

			/// <summary>
			///     Скорость подключения к COM-порту
			/// </summary>
			[JsonProperty("p8")]
			public Int32 BaudRate { get; set; }

			/// <summary>
			///     Длина данных
			/// </summary>
			[JsonProperty("p9")]
			public Int32 DataBits { get; set; }

			/// <summary>
			///     Количество стоп-бит
			/// </summary>
			[JsonProperty("p10")]
			public Int32 StopBits { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeSurgardComClient;

			/// <summary>
			///     Тип подключения
			/// </summary>
			override public ConnectionTypes Type { get; set; } = ConnectionTypes.COMClient;
		}

		/// <summary>
		/// Uses the same parallel-array layout as AddMacroscop, with every key shifted by two
		/// (p6..p24 instead of p4..p22).
		/// </summary>
		public class ChangeMacroscop : Change
		{
			private static Int32 _weight;

			/// <summary>
			/// Stores double the given value, as in AddMacroscop. For example, w = 5 is stored as
			/// 10.
			/// </summary>
			new public void SetStaticWeight(Int32 w)
			{
				_weight = w * 2;
			}

			new public Int32 GetStaticWeight()
			{
				return _weight;
			}

			/// <summary>
			///     IP-адреса видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p6")]
			[ArrayLengthProperty(5)]
			public String[] ServersIP { get; set; }

			/// <summary>
			///     Порты видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p7")]
			[ArrayLengthProperty(5)]
			public UInt16[] ServersPorts { get; set; }

			/// <summary>
			///     Логины видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p8")]
			[ArrayLengthProperty(5)]
			public String[] ServersLogins { get; set; }

			/// <summary>
			///     Пароли видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p9")]
			[ArrayLengthProperty(5)]
			public String[] ServersPasswords { get; set; }

			/// <summary>
			///     Описания серверов Macroscop
			/// </summary>
			[JsonProperty("p10")]
			[ArrayLengthProperty(5)]
			public String[] ServersDescriptions { get; set; }

			/// <summary>
			///     Пометки видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p11")]
			[ArrayLengthProperty(5)]
			public String[] ServersNotes { get; set; }


			/// <summary>
			///     IP-адреса клиентов Macroscop
			/// </summary>
			[JsonProperty("p12")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceIP { get; set; }

			/// <summary>
			///     Логины для авторизации на сервере Macroscop
			/// </summary>
			[JsonProperty("p13")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceLogins { get; set; }

			/// <summary>
			///     Описания клиентов
			/// </summary>
			[JsonProperty("p14")]
			[ArrayLengthProperty(6)]
			public String[] WorkplaceDescriptions { get; set; }

			/// <summary>
			///     Номера видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p15")]
			[ArrayLengthProperty(6)]
			public UInt16[][] WorkplaceMonitorNumbers { get; set; }

			/// <summary>
			///     Описания видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p16")]
			[ArrayLengthProperty(6)]
			public String[][] WorkplaceMonitorDescriptions { get; set; }

			/// <summary>
			///     Использование видеомониторов в системе Macroscop
			/// </summary>
			[JsonProperty("p17")]
			[ArrayLengthProperty(6)]
			public Boolean[][] WorkplaceMonitorEnabled { get; set; }

			/// <summary>
			///     Использование логина для запроса видеопотока
			/// </summary>
			[JsonProperty("p18")]
			[ArrayLengthProperty(6)]
			public Boolean[] WorkplaceUseLoginToRequest { get; set; }

			/// <summary>
			///     Автоматическое увеличение номера видеомонитора
			/// </summary>
			[JsonProperty("p19")]
			[ArrayLengthProperty(6)]
			public Boolean[] WorkplaceAutoIncrementMonitor { get; set; }

			/// <summary>
			///     Версии видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p20")]
			[ArrayLengthProperty(5)]
			public String[] ServersVersions { get; set; }

			/// <summary>
			///     Признак доступности видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p21")]
			[ArrayLengthProperty(5)]
			public Boolean[] ServersAvailable { get; set; }

			/// <summary>
			///     Профили кластера видеосерверов Macroscop
			/// </summary>
			[JsonProperty("p22")]
			[ArrayLengthProperty(10)]
			public String[][] ClusterProfiles { get; set; }

			/// <summary>
			///     Идентификаторы записей видеосерверов
			/// </summary>
			[JsonProperty("p23")]
			[ArrayLengthProperty(5)]
			public UInt32[] ServersID { get; set; }

			/// <summary>
			///     Идентификаторы записей видеоистов
			/// </summary>
			[JsonProperty("p24")]
			[ArrayLengthProperty(5)]
			public UInt32[] WorkplacesID { get; set; }

			/// <summary>
			///     Тип протокола подключения
			/// </summary>
			override public ProtocolTypes ProtocolType { get; set; } = ProtocolTypes.Macroscop;

			/// <summary>
			///     Тип подключения
			/// </summary>
			override public ConnectionTypes Type { get; set; } = ConnectionTypes.WebClient;

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeMacroscopClient;

		}


		/// <summary>
		/// Carries only the ID of the connection to start.
		/// </summary>
		public class Start : IClientPcMessage
		{
			private static Int32 _weight;

			public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			public Int32 GetStaticWeight()
			{
				return _weight;
			}

			public UInt32 ID { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public ClientPcMessageType MsgType { get; } = ClientPcMessageType.StartConnection;
		}

		/// <summary>
		/// Carries only the ID of the connection to stop.
		/// </summary>
		public class Stop : IClientPcMessage
		{
			private static Int32 _weight;

			public void SetStaticWeight(Int32 w)
			{
				_weight = w;
			}

			public Int32 GetStaticWeight()
			{
				return _weight;
			}

			public UInt32 ID { get; set; }

			/// <summary>
			///     Тип сообщения
			/// </summary>
			public ClientPcMessageType MsgType { get; } = ClientPcMessageType.StopConnection;
		}
	}
}
