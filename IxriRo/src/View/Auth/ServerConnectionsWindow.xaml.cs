using System;
using System.Windows;
using IxriRo.Domain;

namespace IxriRo.View.Auth
{
    public partial class ServerConnectionsWindow
    {
        /// <summary>
        /// Code-behind that binds a closable view model. When the view model raises ClosingRequest,
        /// the window copies its DialogResult and closes.
        /// </summary>
        public ServerConnectionsWindow(IClosableViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            vm.ClosingRequest += Vm_ClosingRequest;
        }

        private void Vm_ClosingRequest(object sender, EventArgs e)
        {
            DialogResult = (sender as IClosableViewModel).DialogResult;
            Close();
        }
    }
}
