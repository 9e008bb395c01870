/*
 * Registers the service with Windows during installation, using the LocalSystem account, automatic
 * start and the same service name the service class sets. After the standard installers run, the
 * AfterInstall handler opens the service control manager, locks its database, opens the service
 * and changes its type to its own process allowed to interact with the desktop. Handles are taken
 * in that order and released in reverse in the finally block, whether or not a step fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using SolneRo.GDSUtilities;

namespace SolneRo.GoogleDesktopSearch
{
    /// <summary>
    /// This class is used by the installer to register the service. 
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both installers are added to Installers so the install framework runs them. AfterInstall
        /// is hooked here so the configuration change happens only once the service exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            serviceInstaller.Description = "SolneRo - Google Desktop Search Assistant Service";
            this.serviceInstaller.DisplayName = "SolneRo - GDS Service";
            this.serviceInstaller.ServiceName = "BriderexGoogleDesktopService";
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

            this.AfterInstall += new InstallEventHandler(ProjectInstaller_AfterInstall);
        }

        /// <summary>
        /// Opens the service control manager and
        /// changes the service configuration so that
        /// it runs in its own process and may 
        /// interact with the desktop.
        /// </summary>
        /// <param name="sender">The object that raises the event calling this function</param>
        /// <param name="e">The installation event arguments.</param>
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Each handle starts at 0 so the finally block closes only those that were actually
            // obtained.
            int hScManager = 0;
            int lLock = 0;
            int hService = 0;
            bool bReturn = false;

            try
            {
                hScManager = modAPI.OpenSCManagerA(null, null, modAPI.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);

                // A zero or negative handle counts as failure. Throwing here stops before the lock
                // is taken.
                if (hScManager < 1)
                {
                    throw new Exception("Unable to open the Services Manager.");
                }

                lLock = modAPI.LockServiceDatabase(hScManager);

                if (lLock < 1)
                {
                    throw new Exception("Unable to lock the Services Manager.");
                }

                // This name has to equal the ServiceName set in the installer and the service
                // class, or opening fails.
                hService = modAPI.OpenServiceA(hScManager, "BriderexGoogleDesktopService", modAPI.ACCESS_TYPE.SERVICE_ALL_ACCESS);

                if (hService < 1)
                {
                    throw new Exception("Unable to open the Service for modification.");
                }

                // Passing -1 for start type and error control, with null for the string settings,
                // asks ChangeServiceConfig to leave those unchanged, so only the service type is
                // altered.
                bReturn = modAPI.ChangeServiceConfigA(hService, modAPI.ServiceType.SERVICE_WIN32_OWN_PROCESS | modAPI.ServiceType.SERVICE_INTERACTIVE_PROCESS, -1,
                    -1, null, null, 0, null, null, null, null);

                if (!bReturn)
                {
                    throw new Exception("Unable to change the Service settings.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // Release runs in reverse order of acquisition: the service handle, then the
                // database lock, then the manager handle.
                if (hService > 0)
                {
                    bReturn = modAPI.CloseServiceHandle(hService);
                }

                if (lLock > 0)
                {
                    bReturn = modAPI.UnlockServiceDatabase(lLock);
                }

                if (hScManager != 0)
                {
                    bReturn = modAPI.CloseServiceHandle(hScManager);
                }
            }
        }
    }
}
