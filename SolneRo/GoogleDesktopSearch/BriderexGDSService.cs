/*
 * Runs as a Windows service that watches one file, found through registry values, and starts an
 * update executable when that file is written. OnStart and OnContinue load settings and point the
 * single watcher built in InitializeComponent at the file. OnStop, OnPause and a deletion of the
 * file switch the watcher's events off. Change events pass through a time-based debounce kept in
 * lastChangeTime, so a burst of events for one write launches the executable once.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using SolneRo.GDSUtilities;
using System.IO;
using System.Threading;

namespace SolneRo.GoogleDesktopSearch
{
    public class BriderexGDSService : ServiceBase
    {
        private IContainer components;
        private string logModifiedMessage = string.Empty;
        private string logDeletedMessage = string.Empty;
        private string logOnStartMessage = string.Empty;
        private string logOnStopMessage = string.Empty;
        private string logOnPauseMessage = string.Empty;
        private string logOnContinueMessage = string.Empty;
        private FileSystemWatcher fileSystemWatcher;
        private static string briderexPath;
        private static string briderexFilter;
        /// <summary>
        /// Starts at construction time, so changes within timeSpanAllowed seconds of the service
        /// being created are ignored.
        /// </summary>
        private DateTime lastChangeTime = DateTime.Now;
        /// <summary>
        /// Debounce window in seconds, compared with TotalSeconds in fileSystemWatcher_Changed.
        /// </summary>
        private int timeSpanAllowed;
        /// <summary>
        /// Delay in milliseconds before acting on a change, passed to Thread.Sleep.
        /// </summary>
        private int sleepTime;


        public BriderexGDSService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Messages are loaded first because every log call reads them. The start message is
            // written only after the watcher is configured, so a bad setting or registry value
            // throws before it is logged.
            SetLogMessageStrings();
            SetFileSystemWatcherDetails();
            BriderexEventLog.WriteInfo(logOnStartMessage);
        }

        protected override void OnStop()
        {
            BriderexEventLog.WriteInfo(logOnStopMessage);
            fileSystemWatcher.EnableRaisingEvents = false;
        }

        protected override void OnPause()
        {
            BriderexEventLog.WriteInfo(logOnPauseMessage);
            // The watcher keeps its handlers. OnContinue reloads settings and registry values
            // before turning events back on.
            fileSystemWatcher.EnableRaisingEvents = false;
        }

        protected override void OnContinue()
        {
            BriderexEventLog.WriteInfo(logOnContinueMessage);
            SetFileSystemWatcherDetails();
        }

        // Mono raises the watcher's events on several threads at once; one at a time keeps the
        // debounce below whole.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Example with timeSpanAllowed 5: a change at t=0s sets lastChangeTime. A later event
            // at t=3s gives 3 seconds, which is not more than 5, so it is dropped. One at t=6s
            // gives 6 and goes through.
            TimeSpan cutOffTime = DateTime.Now.Subtract(lastChangeTime);
            if (cutOffTime.TotalSeconds > timeSpanAllowed)
            {
                //sleep for a second or two to get around the double event handler problem
                System.Threading.Thread.Sleep(sleepTime);
                // Only a Changed event resets lastChangeTime and launches the executable. Any
                // other change type that passes the cutoff just sleeps and returns.
                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    lastChangeTime = DateTime.Now;
                    //This code will trigger the update executable
                    BriderexEventLog.WriteInfo(logModifiedMessage);
                    // The install path and the executable setting are joined with no separator
                    // added, so one of them must supply it.
                    string exeToRunName = BriderexRegistry.ReadKeyValue(BriderexRegistry.GDSKeys.BriderexGDSInstallationPath.ToString()) + System.Configuration.ConfigurationManager.AppSettings["BriderexGDSUpdateExecutable"];
                    string exeArgs = System.Configuration.ConfigurationManager.AppSettings["BriderexGDSUpdateArguments"];
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = exeToRunName;
                    startInfo.Arguments = exeArgs;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    // The service does not wait for the process. Disposing only frees the handle,
                    // and the null check covers Process.Start returning no process.
                    Process.Start(startInfo)?.Dispose();
                }
            } 
        }

        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            BriderexEventLog.WriteError(logDeletedMessage);
            // Watching stays off until OnContinue or a new start reruns
            // SetFileSystemWatcherDetails.
            fileSystemWatcher.EnableRaisingEvents = false;
        }

        private void SetFileSystemWatcherDetails()
        {
            // int.Parse throws on a missing or non-numeric setting, which makes OnStart or
            // OnContinue fail.
            timeSpanAllowed = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TimeSpanAllowed"]);
            sleepTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SleepTime"]);
            // Path and filter are read on every call, so a changed registry value takes effect on
            // the next start or continue.
            briderexPath = BriderexRegistry.ReadKeyValue(BriderexRegistry.GDSKeys.BriderexGDSFilterFilePath.ToString());
            briderexFilter = BriderexRegistry.ReadKeyValue(BriderexRegistry.GDSKeys.BriderexGDSFilterFileName.ToString());
            fileSystemWatcher.Path = briderexPath;
            fileSystemWatcher.Filter = briderexFilter;
            fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                   | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite
                    | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;
            // Events are enabled last, after Path and Filter are set.
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Sets the event log informational messages from the resources so that no literals are used in the 
        /// code for future maintenance. 
        /// </summary>
        private void SetLogMessageStrings()
        {
            logModifiedMessage = Properties.Resources.EventLogModifiedMessage;
            logDeletedMessage = Properties.Resources.EventLogDeletedMessage;
            logOnStartMessage = Properties.Resources.EventLogOnStartMessage;
            logOnStopMessage = Properties.Resources.EventLogOnStopMessage;
            logOnPauseMessage = Properties.Resources.EventLogOnPauseMessage;
            logOnContinueMessage = Properties.Resources.EventLogOnContinueMessage;
        }

        /// <summary>
        /// Hands the single service instance to the service control manager, which then calls
        /// OnStart and the other overrides.
        /// </summary>
        private static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new BriderexGDSService() };
            ServiceBase.Run(ServicesToRun);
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
        /// Attaches the two handlers once at construction. Later starts only reconfigure the same
        /// watcher, so handlers are never added twice. ServiceName must match the name the
        /// installer registers and reopens.
        /// </summary>
        private void InitializeComponent()
        {
            this.fileSystemWatcher = new System.IO.FileSystemWatcher();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();
            // 
            // fileSystemWatcher
            // 
            this.fileSystemWatcher.EnableRaisingEvents = true;
            this.fileSystemWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
            this.fileSystemWatcher.Deleted += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Deleted);
            this.fileSystemWatcher.Changed += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Changed);
            // 
            // BriderexGDSService
            // 
            this.CanShutdown = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "BriderexGoogleDesktopService";
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();

        }
    }
}
