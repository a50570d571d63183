/*
 * Dialog for changing a password. When its closable view model raises ClosingRequest, it copies
 * that view model's DialogResult and closes.
 */
namespace IxriRo.View.Users
{
    using System.Windows;
    using IxriRo.Domain;

    /// <summary>
    /// Логика взаимодействия для ChangePwdWindow.xaml
    /// </summary>
    public partial class ChangePwdWindow : Window
    {
        public ChangePwdWindow(IClosableViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;

            vm.ClosingRequest += this.Vm_ClosingRequest;
        }

        private void Vm_ClosingRequest(object sender, System.EventArgs e)
        {
            this.DialogResult = (sender as IClosableViewModel).DialogResult;
            this.Close();
        }
    }
}
