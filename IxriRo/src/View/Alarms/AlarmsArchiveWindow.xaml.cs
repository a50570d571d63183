/*
 * Code-behind that shows the archive window with the given view model as its data context.
 */
using IxriRo.Domain;

namespace IxriRo.View.Alarms
{
    public partial class AlarmsArchiveWindow
    {
        public AlarmsArchiveWindow(IViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
