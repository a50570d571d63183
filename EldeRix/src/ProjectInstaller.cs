/*
 * An installer that ManagedInstallerClass finds through RunInstaller(true). It registers the
 * service under the name EldeRixService, the same name the service class sets, to run as
 * LocalSystem and start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EldeRix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #region ProjectInstaller.Designer.cs

        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // ProjectInstaller
            // 
            this.serviceInstaller1.Description = "MITANO server";
            this.serviceInstaller1.DisplayName = "EldeRix";
            this.serviceInstaller1.ServiceName = "EldeRixService";
            this.serviceInstaller1.ServicesDependedOn = new[] { "" };
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }

        /// <summary>
        /// Sets the account the service runs under; the ServiceInstaller below sets its name,
        /// display name, description, dependencies and start type.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        #endregion Component Designer generated code

        #endregion ProjectInstaller.Designer.cs
    }
}
