    /*
     * Dialog for adding a connection. It closes when its closable view model raises
     * ClosingRequest, passing on the view model's DialogResult, and it reloads the server's COM
     * port list each time the combo box opens.
     */
    namespace IxriRo.View.Connections
    {
    using System.Windows;
    using IxriRo.Domain;

    /// <summary>
    /// Логика взаимодействия для AddConnectionWindow.xaml
    /// </summary>
    public partial class AddConnectionWindow : Window
    {
        public AddConnectionWindow(IClosableViewModel vm)
        {
            InitializeComponent();

            vm.ClosingRequest += this.Vm_ClosingRequest;

            this.DataContext = vm;
        }

        private void Vm_ClosingRequest(object sender, System.EventArgs e)
        {
            // Copies the view model's result so the code that opened the dialog can read it.
            this.DialogResult = (sender as IClosableViewModel).DialogResult;
            this.Close();
        }

        private void ComboBox_DropDownOpened(object sender, System.EventArgs e)
        {
            // Список COM-портов сервера перечитывается при каждом раскрытии
            (this.DataContext as IxriRo.ViewModel.Connections.AddConnectionViewModel)?.LoadPortNames();
        }
    }
}
