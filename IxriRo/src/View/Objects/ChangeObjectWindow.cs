/*
 * Dialog for editing an object. It closes when its view model raises ClosingRequest.
 */
namespace IxriRo.View.Objects
{
	using System.Windows;

	using IxriRo.Domain;

	/// <summary>
	/// Логика взаимодействия для ChangeObjectWindow.xaml
	/// </summary>
	public partial class ChangeObjectWindow : Window
	{
		public ChangeObjectWindow( IClosableViewModel viewModel )
		{
			InitializeComponent();
			this.DataContext = viewModel;

			viewModel.ClosingRequest += ViewModelOnClosingRequest;
		}

		private void ViewModelOnClosingRequest( object sender, System.EventArgs eventArgs )
		{
			// If the sender is not a closable view model, the window closes without setting
			// DialogResult.
			if( sender is IClosableViewModel viewModel )
			{
				this.DialogResult = viewModel.DialogResult;
			}

			this.Close();
		}
	}
}
