/*
 * Main application window bound to a MainViewModel. The presenter can be supplied through the
 * second constructor or through SetPresenter, which App calls after the parameterless constructor.
 * Either route subscribes to view-model events that focus and select the transmitter or object
 * search box, then sets the DataContext. Calling SetPresenter on a window built with the presenter
 * constructor would attach those handlers twice. The remaining handlers forward a grid
 * double-click to the view model and keep digit-only text boxes numeric.
 */
namespace IxriRo.View
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using IxriRo.Domain;
    using IxriRo.View.Objects;
    using IxriRo.View.Connections;
    using IxriRo.View.Transmitters;
    using IxriRo.ViewModel;
    using IxriRo.ViewModel.Objects;
    using IxriRo.ViewModel.Connections;
    using IxriRo.ViewModel.Transmitters;
    using IxriRo.ViewModel.Auth;
    using IxriRo.View.Auth;
	using IxriRo.View.Users;
	using IxriRo.ViewModel.Users;
	using IxriRo.ViewModel.Alarms;
	using IxriRo.Protocols.ServerConfigurator;

	public partial class MainView : Window
    {
		private MainViewModel MainVm { get; set; }

		public MainView( )
		{
			InitializeComponent();
		}

		public MainView( MainViewModel main ) : this()
		{
			this.MainVm = main;

			// Подписка на событие выделения поля что бы промотать список передатчиков/объектов
			this.MainVm.SelectSearchTransmittersText += MainVM_SelectSearchTransmittersText;
			this.MainVm.SelectSearchObjectsText += MainVM_SelectSearchObjectsText;

			// DataContext
			this.DataContext = this.MainVm;
		}

		private void MainVM_SelectSearchObjectsText()
		{
			this.SearchObjectsTextBox.Focus();
			this.SearchObjectsTextBox.SelectAll();
		}

		private void MainVM_SelectSearchTransmittersText()
		{
			this.SearchTransmittersTextBox.Focus();
			this.SearchTransmittersTextBox.SelectAll();
		}

		public void SetPresenter(MainViewModel main)
		{
			this.MainVm = main;

			// Подписка на событие выделения поля что бы промотать список передатчиков/объектов
			this.MainVm.SelectSearchTransmittersText += MainVM_SelectSearchTransmittersText;
			this.MainVm.SelectSearchObjectsText += MainVM_SelectSearchObjectsText;

			// DataContext
			this.DataContext = this.MainVm;
		}

		private void TransmittersDataGrid_MouseDoubleClick( object sender, MouseButtonEventArgs e )
		{
			// The click position is not passed on; the view model decides what the info window
			// shows.
			this.MainVm.ShowTransmitterInfoWindow();
		}

		private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				// Keeps only digit characters, so "12a3" becomes "123"; the reassigned text holds
				// only digits, so a repeated pass leaves it unchanged.
				textBox.Text = string.Join(string.Empty, textBox.Text.Where(char.IsDigit));
			}
		}
	}
}
