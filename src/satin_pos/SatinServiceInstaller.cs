using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace satin_pos
{
    /// <summary>
    /// InstallHelper picks up public Installer classes marked RunInstaller(true) from the assembly
    /// it is given.
    /// </summary>
    [RunInstaller(true)]
    public class SatinServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        public SatinServiceInstaller()
        {
            // Instantiate installers for process and services.
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The services run under the system account.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            // The services are started automatically.
            serviceInstaller.DisplayName = "Satin Pos";
            // Automatic start means the service comes up at boot without the -r option.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // ServiceName must equal those on ServiceBase derived classes.
            serviceInstaller.ServiceName = "Satin Pos";

            // Description
            serviceInstaller.Description = "BePoz Interface";


            

            // Add installers to collection. Order is not important.
            Installers.Add(serviceProcessInstaller);
            // The process installer must be present for the service installer to register the
            // account.
            Installers.Add(serviceInstaller);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.components = new System.ComponentModel.Container();
        }

        #endregion
        
    }
}
