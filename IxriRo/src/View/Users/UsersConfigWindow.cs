/*
 * Users configuration dialog. It closes on its view model's ClosingRequest; DialogResult stays
 * null if the sender is not a closable view model.
 */
namespace IxriRo.View.Users
{
    using System.Windows;
    using IxriRo.Domain;

    /// <summary>
    /// Логика взаимодействия для UsersConfigWindow.xaml
    /// </summary>
    public partial class UsersConfigWindow : Window
    {
        public UsersConfigWindow(IClosableViewModel vm)
        {
            InitializeComponent();

            vm.ClosingRequest += this.Vm_ClosingRequest;

            this.DataContext = vm;
        }

        private void Vm_ClosingRequest(object sender, System.EventArgs e)
        {
            this.DialogResult = (sender as IClosableViewModel)?.DialogResult;
            this.Close();
        }
    }
}
