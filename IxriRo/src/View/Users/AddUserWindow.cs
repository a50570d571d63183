/*
 * Dialog for adding a user. When its closable view model raises ClosingRequest, it copies the view
 * model's DialogResult and closes.
 */
namespace IxriRo.View.Users
{
    using System.Windows;
    using IxriRo.Domain;

    /// <summary>
    /// Логика взаимодействия для AddUserWindow.xaml
    /// </summary>
    public partial class AddUserWindow : Window
    {
        public AddUserWindow(IClosableViewModel vm)
        {
            InitializeComponent();

            vm.ClosingRequest += this.Vm_ClosingRequest;

            this.DataContext = vm;
        }

        private void Vm_ClosingRequest(object sender, System.EventArgs e)
        {
            // If the sender is not a closable view model, DialogResult becomes null.
            this.DialogResult = (sender as IClosableViewModel)?.DialogResult;
            this.Close();
        }
    }
}
