/*
 * Entry point that passes one ActWebApiService to ServiceBase.Run, which blocks while the service
 * runs.
 */
using System.ServiceProcess;

namespace act.web.api.hosting
{
    internal static class Program
    {
        #region Constants

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Both the service and its installer use this key.
        /// </summary>
        internal const string RegistryKey = @"System\CurrentControlSet\Services\ActWebApiService";

        #endregion

        #region Methods

        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ActWebApiService() });
        }

        #endregion
    }
}
