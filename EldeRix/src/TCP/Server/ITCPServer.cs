using System.Collections.ObjectModel;
using System.Net.Sockets;

using EldeRix.Domain;
using EldeRix.Protocols;

namespace EldeRix.TCP.Server
{
	/// <summary>
	/// Интерфейс TCP сервера
	/// </summary>
	internal interface ITCPServer : IServer
	{
		/// <summary>
		/// Клиенты подключенные к серверу
		/// </summary>
		ObservableCollection<IProtocol> Clients
		{
			get;
		}

		/// <summary>
		/// Порт
		/// </summary>
		int Port
		{
			get;
		}

		/// <summary>
		/// Инициализировать прослушку
		/// </summary>
		TcpListener Listener { get; }
	}
}
