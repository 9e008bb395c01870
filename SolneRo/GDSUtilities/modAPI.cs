/*
 * Declares P/Invoke entry points of advapi32 for the Service Control Manager, with the access
 * masks and service-type flags they take. Handles travel as int values from one call to the next:
 * the manager handle opens and locks the database and opens a service, and the service handle is
 * then reconfigured. The ANSI variants are bound by their A-suffixed names, so strings are
 * marshalled as ANSI.
 */
using System;
using System.Runtime.InteropServices;

namespace SolneRo.GDSUtilities
{
    /// <summary>
    /// The Service Control Manager calls of advapi32 that the service's installer makes.
    /// </summary>
    public static class modAPI
    {
        public enum ServiceControlManagerType
        {
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        public enum ACCESS_TYPE
        {
            SERVICE_ALL_ACCESS = 0xF01FF
        }

        public enum ServiceType
        {
            /// <summary>
            /// The two values are combined as flags: own process plus interactive gives 0x110, the
            /// service type that ServiceJobTests expects the installer to request.
            /// </summary>
            SERVICE_WIN32_OWN_PROCESS = 0x10,
            SERVICE_INTERACTIVE_PROCESS = 0x100
        }

        [DllImport("advapi32.dll")]
        public static extern int OpenSCManagerA(string lpMachineName, string lpDatabaseName, ServiceControlManagerType dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern int LockServiceDatabase(int hSCManager);

        [DllImport("advapi32.dll")]
        public static extern int OpenServiceA(int hSCManager, string lpServiceName, ACCESS_TYPE dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern bool ChangeServiceConfigA(int hService, ServiceType dwServiceType, int dwStartType,
            int dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, int lpdwTagId,
            string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll")]
        public static extern bool UnlockServiceDatabase(int hSCLock);

        [DllImport("advapi32.dll")]
        public static extern bool CloseServiceHandle(int hSCObject);
    }
}
