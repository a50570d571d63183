/*
 * Code-behind for a dialog bound to a closable view model. When the view model raises
 * ClosingRequest, the window copies its DialogResult and closes. The window also keeps the grid's
 * selected row scrolled into view, and gives a Border a one-pixel outline while the mouse is over
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxriRo.Domain;

namespace IxriRo.View.Alarms
{
    public partial class AlarmsColorsConfigurationsWindow
    {
        public AlarmsColorsConfigurationsWindow(IClosableViewModel vm)
        {
            InitializeComponent();

            vm.ClosingRequest += Vm_ClosingRequest;
            DataContext = vm;
        }

        private void Vm_ClosingRequest(object sender, EventArgs e)
        {
            // The null-conditional leaves DialogResult null when the sender is not an
            // IClosableViewModel.
            DialogResult = (sender as IClosableViewModel)?.DialogResult;
            Close();
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            try
            {
                // Any exception from scrolling, for example when nothing is selected, is swallowed
                // so a selection change never fails.
                AlarmsGrid.ScrollIntoView(AlarmsGrid.SelectedItem);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            var border = (sender as Border);
            border.BorderThickness = new Thickness(1);
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = (sender as Border);
            border.BorderThickness = new Thickness(0);
        }
    }
}
