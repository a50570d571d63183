/*
 * Code-behind that only builds the configuration window from its markup.
 */
namespace IxriRo.View.Configuration
{
    public partial class ConfigurationWindow
    {
        public ConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}
