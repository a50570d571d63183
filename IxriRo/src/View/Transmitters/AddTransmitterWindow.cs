/*
 * Dialog for adding a transmitter. The window itself is the DataContext and exposes ViewModel
 * together with the Accept and Cancel commands. Accept is enabled only while the view model's
 * AcceptEnable is true.
 */
namespace IxriRo.View.Transmitters
{
    using System;
    using System.Windows;
    using ReactiveUI;
    using IxriRo.ViewModel.Transmitters;

    /// <summary>
    /// Логика взаимодействия для AddTransmitterWindow.xaml
    /// </summary>
    public partial class AddTransmitterWindow : Window
    {
        public AddTransmitterViewModel ViewModel { get; }
        public ReactiveCommand<object> Accept { get; set; }
        public ReactiveCommand<object> Cancel { get; set; }
        
        public AddTransmitterWindow( AddTransmitterViewModel viewModel )
        {
            InitializeComponent();

            this.ViewModel = viewModel;

            // WhenAnyValue feeds the command's can-execute state, so the bound button follows
            // AcceptEnable as it changes.
            this.Accept = ReactiveCommand.Create( this.ViewModel.WhenAnyValue( vm => vm.AcceptEnable ) );
            this.Accept.Subscribe( o => this.AcceptBtnClick() );

            this.Cancel = ReactiveCommand.Create();
            this.Cancel.Subscribe( o => this.CancelBtnClick() );

            this.DataContext = this;
        }

        private void AcceptBtnClick()
        {
            // AcceptCommand runs before DialogResult is set, so if it throws, the dialog stays
            // open.
            this.ViewModel.AcceptCommand();
            this.DialogResult = true;
            this.Close();
        }

        private void CancelBtnClick()
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
