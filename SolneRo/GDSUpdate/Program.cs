/*
 * Command-line entry point that acts on the first argument. -register registers with GoogleIndexer
 * and, only on success, writes the protocol keys, while -unregister removes both. -update runs one
 * indexing pass, and anything else, or no argument at all, prints usage. Exceptions from any mode
 * are written to the console and the event log, with Google Desktop error codes mapped to specific
 * messages.
 */
using System;
using Microsoft.Win32;
using System.Threading;

using SolneRo.GDSUpdate.Properties;
using SolneRo.Google.Desktop;
using SolneRo.GDSUtilities;

namespace SolneRo.GDSUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0) {
                try {
                    // Only the first argument selects the mode. For -update, the whole array is
                    // handed to BriderexGDSUpdate.
                    switch (args[0])
                    {
                        case "-register":
                            // A failed registration is reported and leaves the protocol keys
                            // unwritten.
                            if (!GoogleIndexer.Register()) {
                                Console.WriteLine(Properties.Resources.GDSRegisterFailureMessage);
                                BriderexEventLog.WriteError(Properties.Resources.GDSRegisterFailureMessage);
                            }
                            else
                                ProtocolRegistry.AddKeys();
                            break;
                        case "-unregister":
                            GoogleIndexer.Unregister();
                            ProtocolRegistry.RemoveKeys();
                            break;
                        case "-update":
                            bool mutexCreated = true;
                            // Requests initial ownership of a named mutex, whose Global\ prefix
                            // shares the name across sessions. mutexCreated is false when another
                            // process already holds that name; this run then does nothing, so only
                            // one update runs at a time.
                            Mutex m = new Mutex(true, @"Global\DalnoNo", out mutexCreated);

                            if (mutexCreated) {
                                // Run the Indexer, plus any other Index functions over on Google's system
                                BriderexGDSUpdate desktopUpdater = new BriderexGDSUpdate(args);
                                
                                // The updater's constructor can set ShutDown, and then the run
                                // ends here before any indexing starts.
                                if(desktopUpdater.ShutDown) break;
                                
                                Console.WriteLine("Started: " + DateTime.Now);
                                desktopUpdater.ReadAndIndex();
                                Console.WriteLine("Ended: " + DateTime.Now);
                            }
                            // Keeps the mutex, and so its ownership, alive until the run has ended.
                            GC.KeepAlive(m);
                            break;
                        case "-help":
                        case "--help":
                        case "/help":
                        case "/h":
                        case "-h":
                        case "/?":
                        case "-?":
                            Console.WriteLine(BriderexGDSUpdate.GetUsageString());
                            break;
                        // Unknown modes print the same usage text as the help switches.
                        default:
                            Console.WriteLine(BriderexGDSUpdate.GetUsageString());
                            break;
                    }
                }
                catch (GoogleDesktopException googleErr) {
                    string errorMessage;
                    switch (googleErr.GoogleErrorCode) {
                        case GoogleDesktopException.GoogleErrorCodes.E_SERVICE_NOT_RUNNING:
                            Console.WriteLine(Resources.GDSServiceNotRunningMessage);
                            BriderexEventLog.WriteError(Resources.GDSServiceNotRunningMessage);
                            break;
                        case GoogleDesktopException.GoogleErrorCodes.S_INDEXING_PAUSED:
                            Console.WriteLine(Resources.GDSServicePausedMessage);
                            BriderexEventLog.WriteError(Resources.GDSServicePausedMessage);
                            break;
                        default:
                            // Any other code is reported with its name and the inner exception's
                            // message.
                            errorMessage = Resources.GDSServiceErrorMessage + 
                                googleErr.GoogleErrorCode.ToString() + ": " +
                                googleErr.InnerException.Message;
                            Console.WriteLine(errorMessage);
                            BriderexEventLog.WriteError(errorMessage);
                            break;
                    }
                }
                catch (Exception err) {
                    Console.WriteLine(Resources.GDSServiceErrorMessage + err.Message);
                    BriderexEventLog.WriteError(Resources.GDSServiceErrorMessage + err.Message);                    
                }
            }
            else {
                Console.WriteLine(BriderexGDSUpdate.GetUsageString());
            }
        }
    }
}
