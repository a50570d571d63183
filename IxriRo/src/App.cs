/*
 * Runs the client as a cycle of login window, then main window, then back to login, all driven by
 * one AuthViewModel instance. The constructor creates the shared collections, which live for the
 * whole process, and shows the auth window. The auth view model's ClosingRequest leads to
 * AuthVM_ClosingRequest, which connects and authenticates, builds ConfigProtocol and opens
 * MainView. Closing MainView reverses those steps and shows a fresh auth window. A protocol
 * disconnect is marshalled to MainDispatcher and either reports the message or shuts the
 * application down.
 */
namespace IxriRo
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.Windows;
	using System.Windows.Threading;
	using System.Reactive.Concurrency;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.IO;
	using IxriRo.View.Users;
	using TordeMex.Domain;
	using Extensions;
	using Extensions.Collections;
	using Model;
	using View;
	using View.Objects;
	using View.Transmitters;
	using View.Connections;
	using View.Auth;
	using Model.Macroscop;
	using TCP.Client;
	using Log;
	using Domain;
	using Protocols.ServerConfigurator;
	using ViewModel;
	using ViewModel.Objects;
	using ViewModel.Auth;
	using ViewModel.Users;
	using ViewModel.Transmitters;
	using ViewModel.Connections;
	using ViewModel.Alarms;
	using TordeMex.ConfigurationMessages;

	using SR = System.Reactive;

	/// <summary>
	/// App.xaml 的交互逻辑
	/// </summary>
	public partial class App : Application, IAppController
	{
		/// <summary>
		/// Raised only through OnMacroscopConnectionsChanged; with no subscribers nothing happens.
		/// </summary>
		public event Action MacroscopConnectionsChanged;

		/// <summary>
		/// Список кластеров Macroscop
		/// </summary>
		public ThreadSafeObservableCollection<MacroscopClusterModel> MacroscopClusters { get; }
		/// <summary>
		/// Список тревог
		/// </summary>
		public ThreadSafeObservableCollection<AlarmViewModel> Alarms { get; }
		/// <summary>
		/// Список объектов
		/// </summary>
		public ThreadSafeObservableCollection<ObjectModel> Objects { get; }
		/// <summary>
		/// Список передатчиков
		/// </summary>
		public ThreadSafeObservableCollection<TransmitterInfoModel> Transmitters { get; }
		/// <summary>
		/// Список соединений
		/// </summary>
		public ThreadSafeObservableCollection<ConnectionInfoModel> Connections { get; }
		/// <summary>
		/// Список цветов тревог
		/// </summary>
		public ThreadSafeObservableCollection<AlarmColor> AlarmsColors { get; }
		/// <summary>
		/// Список групп тревог на контроллере
		/// </summary>
		public List<AlarmGroup> AlarmsGroups { get; }
		public MainViewModel MainPresenter { get; private set; }
		/// <summary>
		/// Соединение с сервером
		/// </summary>
		public TCPClient Connection { get; private set; }
		public IServerConfigurator ConfigProtocol { get; private set; }
		public UserPermissions UserPermissions { get; private set; }

		/// <summary>
		/// Captured in the constructor so ConfigProtocol_Disconnected can queue its window work
		/// onto the thread that created the application.
		/// </summary>
		private Dispatcher MainDispatcher { get; }

		private ILogger Log { get; }

		private AuthViewModel AuthVM { get; }

		/// <summary>
		/// Инициализация клиентского приложения
		/// </summary>
		public App()
		{
			Debug.Listeners.Add(new ConsoleTraceListener());
			Debug.Listeners.Add( new EventLogTraceListener() );

			/// Помощник для работы с сообщениями
			ClientPcMessageHelper.Init();

			/// Получение текущего потока 
			this.MainDispatcher = Dispatcher.CurrentDispatcher;
			/// Получение экземпляра логгера
			this.Log = Logger.GetLogger(Logger.LoggerTypes.File, this);

			// Stops the protocol and the TCP client when the application exits, whether or not a
			// login ever succeeded.
			Current.Exit += Current_Exit;

			// These collections are created once and reused across sessions; MainWindow_Closing
			// clears them, but AlarmsGroups is not cleared there.
			this.Transmitters = new ThreadSafeObservableCollection<TransmitterInfoModel>();
			this.Objects = new ThreadSafeObservableCollection<ObjectModel>();
			this.Connections = new ThreadSafeObservableCollection<ConnectionInfoModel>();
			this.Alarms = new ThreadSafeObservableCollection<AlarmViewModel>();
			this.AlarmsColors = new ThreadSafeObservableCollection<AlarmColor>();
			this.AlarmsGroups = new List<AlarmGroup>();
			this.MacroscopClusters = new ThreadSafeObservableCollection<MacroscopClusterModel>();

			// The same view model serves every login attempt; its ClosingRequest subscription is
			// attached here and re-attached after each logout.
			this.AuthVM = new AuthViewModel();
			this.AuthVM.ClosingRequest += AuthVM_ClosingRequest;

			var wnd = new AuthWindow(this.AuthVM);
			wnd.Show();
		}

		/// <summary>
		/// Each failed check returns while still subscribed, so the auth window stays open and the
		/// user can try again; only a cancel ends the application.
		/// </summary>
		private void AuthVM_ClosingRequest( object sender, EventArgs e )
		{
			// Если пользователь нажал отмена
			var cancel = this.AuthVM.DialogResult != true;
			// DialogResult is a nullable bool, so both null and false count as cancel.
			if ( cancel ) // Закрываем приложение из-за отмены
			{
				this.Shutdown();
				return; 
			}

			// Without a database connection on the server, login stops here; the warning appears
			// only if a MainWindow is set.
			if( !this.AuthVM.SelectedServer.DbConnected )
			{
				if ( MainWindow != null )
					MessageBox.Show( MainWindow, "У выбранного сервера нет подключения к БД. Проверьте настройки и попробуйте снова", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand );
				return;
			}

			// Выбранный сервер
			var authServer = this.AuthVM.SelectedServer;

			// Stored first because the TCPClient below is built from these settings, not from
			// authServer directly.
			AppSettings.Instance.ServerIP = authServer.IP.ToString();
			AppSettings.Instance.ServerPort = authServer.Port;
			AppSettings.Instance.Login = authServer.Login;

			this.Connection = new TCPClient( AppSettings.Instance.ServerIP, AppSettings.Instance.ServerPort );

			try
			{
				this.Connection.Start(); // Пробуем запускаем клиента
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Ошибка при подключении к серверу", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand );

				return;
			}

			// Запрос на аутентификацию
			string msg;
			string groupsPermissions;

			if ( !ServerConfiguratorV1.Auth( this.Connection, AppSettings.Instance.ServerIP + ":" + AppSettings.Instance.ServerPort, AppSettings.Instance.Login, authServer.Password, out msg, out groupsPermissions ) )
			{
				MessageBox.Show( msg, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand );

				try
				{ 
					// Errors from Stop are ignored because the server may already have dropped the
					// connection.
					this.Connection.Stop();
				}
				catch { }

				return; // Соединение уже закрыто сервером
			}

			// Detached so the auth view model cannot start a second login while a session is open;
			// MainWindow_Closing re-attaches it and restarts the status checks.
			this.AuthVM.ClosingRequest -= AuthVM_ClosingRequest;
			this.AuthVM.StopCheckServersStatus();

			// Built from the permission string that Auth returned.
			this.UserPermissions = new UserPermissions( groupsPermissions );
			
			// Инициализация протокола обмена конфигурацией
			this.ConfigProtocol = new ServerConfiguratorV1( this.Connection, this );
			this.ConfigProtocol.Disconnected += ConfigProtocol_Disconnected;

			// Создание Мейнвью
			var mainWindow = new MainView();
			mainWindow.Closing += new System.ComponentModel.CancelEventHandler( MainWindow_Closing );
            // Установка DataContext
			this.MainPresenter = new MainViewModel( mainWindow, this );

			// SetPresenter assigns the DataContext and hooks the search-box focus events.
			mainWindow.SetPresenter(this.MainPresenter);
			mainWindow.Show();

			// MainWindow still refers to the auth window here, so that window is closed before the
			// main view takes its place.
			MainWindow?.Close();
			MainWindow = mainWindow;
		}

		/// <summary>
		/// Logs out instead of exiting. The Disconnected handler is detached first so the
		/// deliberate Close("") does not reach ConfigProtocol_Disconnected.
		/// </summary>
		private void MainWindow_Closing( object sender, System.ComponentModel.CancelEventArgs e )
		{
			this.ConfigProtocol.Disconnected -= this.ConfigProtocol_Disconnected;
			this.ConfigProtocol.Close("");

			this.MacroscopClusters.Clear();
			this.Alarms.Clear();
			this.Objects.Clear();
			this.Connections.Clear();
			this.Transmitters.Clear();
			this.AlarmsColors.Clear();
            this.MainPresenter = null;

            GC.Collect();

			// Mirrors the steps taken after a successful login: it opens a new auth window on the
			// same view model, re-subscribes, and restarts the server status checks.
			MainWindow = new AuthWindow( AuthVM );

			this.AuthVM.ClosingRequest += this.AuthVM_ClosingRequest;
			MainWindow.Show();

			this.AuthVM.StartCheckServersStatus();
		}

		/// <summary>
		/// Queued with BeginInvoke so window calls run on MainDispatcher. If the main view is open,
		/// closing it runs MainWindow_Closing and brings back the auth window. A non-empty message
		/// is then shown; an empty one shuts the application down.
		/// </summary>
		private void ConfigProtocol_Disconnected( string message )
		{
            MainDispatcher.BeginInvoke( new Action(() =>
            {
                MainWindow?.Close();

                if ( !string.IsNullOrWhiteSpace(message) )
                    MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                else
                    this.Shutdown();
            }) );
		}

		private void Current_Exit( object sender, ExitEventArgs e )
		{
			// Exceptions are swallowed so exit always completes; the null checks cover a session
			// that never logged in.
			try
			{ 
				this.ConfigProtocol?.Close( "" );
				this.Connection?.Stop();
			}
			catch( Exception ex )
			{ }
		}


		public virtual void OnMacroscopConnectionsChanged()
		{
			MacroscopConnectionsChanged?.Invoke();
		}

	}
}
