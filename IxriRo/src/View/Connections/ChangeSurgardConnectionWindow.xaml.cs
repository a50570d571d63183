/*
 * Code-behind for a connection dialog that binds the XAML to itself and wraps a
 * ChangeConnectionViewModel. The Accept command runs the view model's AcceptCommand, then closes
 * with DialogResult true. The Cancel command closes with false and leaves the view model
 * untouched.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using IxriRo.Domain;
using IxriRo.ViewModel.Connections;
using ReactiveUI;

namespace IxriRo.View.Connections
{
    public partial class ChangeSurgardConnectionWindow
    {
        public ReactiveCommand<object> Accept { get; set; }
        public ReactiveCommand<object> Cancel { get; set; }
        public ChangeConnectionViewModel ViewModel { get; }

        public ChangeSurgardConnectionWindow(ChangeConnectionViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;

            // Accept is enabled only while the view model's AcceptEnable is true.
            Accept = ReactiveCommand.Create(ViewModel.WhenAnyValue(v => v.AcceptEnable));
            Accept.Subscribe(o => AcceptBtnClick());

            Cancel = ReactiveCommand.Create();
            Cancel.Subscribe(o => CancelBtnClick());

            // The window itself is the data context, so the markup reaches view model members
            // through ViewModel.
            DataContext = this;
        }

        private void AcceptBtnClick()
        {
            ViewModel.AcceptCommand();
            this.DialogResult = true;
            Close();
        }

        private void CancelBtnClick()
        {
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// The port list is reloaded every time the drop-down opens.
        /// </summary>
        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ViewModel.LoadPortNames();
        }
    }
}
