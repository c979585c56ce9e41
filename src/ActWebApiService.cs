/*
 * Hosts the Web API as a Windows service. OnStart chooses a port from the service's registry
 * "Port" value or a first start argument, and binds the OWIN pipeline that Startup configures to
 * three host names under the same path. The disposable it returns is kept in a field so that
 * OnStop can shut the listener down.
 */
using System;
using System.ServiceProcess;

namespace act.web.api.hosting
{
    /// <inheritdoc />
    public class ActWebApiService : ServiceBase
    {
        #region Ctor

        public ActWebApiService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by OnStart. It stays null if the service stops before OnStart has succeeded.
        /// </summary>
        private IDisposable server;

        /// <summary>
        /// Returns 80 when the key or value is missing, and also when anything throws, because
        /// every exception is swallowed. For example, a stored "8080" converts through
        /// Convert.ToInt32 to 8080.
        /// </summary>
        private int GetRegistryValue(string valueName)
        {
            int port = 80;

            try
            {
                using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Program.RegistryKey))
                {
                    var value = registryKey?.GetValue(valueName);

                    if (value != null)
                    {
                        port = Convert.ToInt32(value);
                    }
                }
            }
            catch
            {
                // ignored
            }

            return port;
        }

        protected override void OnStart(string[] args)
        {
            int port = GetRegistryValue("Port");

            // A start argument takes priority over the registry value. TryParse sets port to 0 on
            // failure, so an argument such as "abc" falls back to 80 rather than to the registry
            // port.
            if (args.Length > 0)
            {
                int.TryParse(args[0], out port);

                if (0 == port)
                {
                    port = 80;
                }
            }

            var options = new Microsoft.Owin.Hosting.StartOptions();

            // The same port and "/act.web.api" path are bound for localhost, the loopback IP and
            // the machine name, so requests addressed by any of those host names are accepted.
            options.Urls.Add(string.Format("http://{0}:{1}/act.web.api", "localhost", port));
            options.Urls.Add(string.Format("http://{0}:{1}/act.web.api", "127.0.0.1", port));
            options.Urls.Add(string.Format("http://{0}:{1}/act.web.api", Environment.MachineName, port));

            options.Port = port;

            // WebApp.Start invokes Startup.Configuration to build the pipeline, and listening
            // begins before this returns.
            server = Microsoft.Owin.Hosting.WebApp.Start<Startup>(options);
        }

        protected override void OnStop()
        {
            // Disposing the OWIN server stops listening on all three URLs.
            server?.Dispose();

            base.OnStop();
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
        /// Uses the same name as the installer's ServiceName and the Program.RegistryKey path.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "ActWebApiService";
        }

        #endregion

        #region Variables

        private System.ComponentModel.IContainer components;

        #endregion
    }
}
