/*
 * Read-only window that shows transmitter details bound to the view model it is given.
 */
namespace IxriRo.View.Transmitters
{
	using System.Windows;
	using IxriRo.ViewModel.Transmitters;

	public partial class ShowTransmitterInfoWindow : Window
	{
		public ShowTransmitterInfoWindow( ShowTransmitterInfoViewModel vm )
		{
			InitializeComponent();

			this.DataContext = vm;
		}
	}
}
