/*
 * Installer class, marked with RunInstaller(true), that registers the service to run as
 * LocalSystem with delayed automatic start. It seeds the service's registry key with a default
 * port and starts the service as soon as installation completes.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace act.web.api.hosting
{
    /// <inheritdoc />
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Ctor

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            // The base install runs first because it creates the service's registry key. Without
            // that key, OpenSubKey returns null and the "?." skips the write.
            base.Install(stateSaver);

            using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Program.RegistryKey, true))
            {
                // The port is stored as the string "80". GetRegistryValue converts it back with
                // Convert.ToInt32.
                registryKey?.SetValue("Port", "80");
            }
        }

        /// <summary>
        /// Starts the service right away instead of waiting for a reboot. nameof yields
        /// "ActWebApiService", which matches the registered ServiceName.
        /// </summary>
        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (ServiceController serviceController = new ServiceController(nameof(ActWebApiService)))
            {
                serviceController.Start();
            }
        }

        #endregion

        #region Finals

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region InitializeComponent

        /// <summary>
        /// DelayedAutoStart together with Automatic means the service starts at boot, after other
        /// automatic services.
        /// </summary>
        private void InitializeComponent()
        {
            this.ProcessInstaller = new ServiceProcessInstaller();
            this.ServiceInstaller = new ServiceInstaller();

            this.ProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.ProcessInstaller.Password = null;
            this.ProcessInstaller.Username = null;

            this.ServiceInstaller.DelayedAutoStart = true;
            this.ServiceInstaller.Description = "Provides hosting for the Act! Web API";
            this.ServiceInstaller.DisplayName = "Act! Web API Host";
            this.ServiceInstaller.ServiceName = "ActWebApiService";
            this.ServiceInstaller.StartType = ServiceStartMode.Automatic;

            this.ServiceInstaller.AfterInstall += this.ServiceInstaller_AfterInstall;

            this.Installers.AddRange(new Installer[] { this.ProcessInstaller, this.ServiceInstaller, });
        }

        #endregion

        #region Variables

        private IContainer components;

        private ServiceProcessInstaller ProcessInstaller;
        private ServiceInstaller ServiceInstaller;

        #endregion
    }
}
