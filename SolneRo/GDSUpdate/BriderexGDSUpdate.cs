/*
 * Runs one index-update pass. The constructor checks the two command-line arguments and the
 * registry settings, and ReadAndIndex then reads file rows from a local SQL Server Compact
 * database and hands each one to GoogleIndexer. Failed checks do not throw: they print and log a
 * message and set the ShutDown flag, and the constructor carries on with its remaining steps. The
 * registry carries state between runs. The previous update time decides which rows the query
 * returns, and a finished pass writes back the new time, extent, document count and result. The
 * constructor records "unknown" as the result first, so a pass that throws leaves that value in
 * place.
 */
using System;
using System.Data;
using System.IO;
using System.Data.Sql;
using System.Configuration;
using SolneRo.GDSUtilities;
using GD = SolneRo.Google.Desktop;

namespace SolneRo.GDSUpdate {
    /// <summary>
    /// Parsed case-insensitively from the second command-line argument; Unknown marks an argument
    /// that matched neither other name and is also the field's starting value.
    /// </summary>
    public enum UpdateExtent {
        Full,
        Incremental,
        Unknown
    }

    public class BriderexGDSUpdate {

        /// <summary>
        /// Values written under the LAST_UPDATE_RESULT registry key.
        /// </summary>
        const string successMessage = "success";
        const string failureMessage = "failure";
        const string unknownMessage = "unknown";
        string databasePath;
        DataProvider databaseProvider = DataProvider.SqlServerCe;
        UpdateExtent updateExtent = UpdateExtent.Unknown;
        DateTime dateOfLastUpdate;
        DateTime dateOfThisUpdate;

        /// <summary>
        /// Set by ShutDownMessage whenever a check fails; nothing in this class stops on it, so
        /// callers read ShutDown to decide whether to go on.
        /// </summary>
        bool shutDown = false;
        bool problems = false;

        /// <summary>
        /// Incremented once per row indexed, then logged and written to the registry at the end of
        /// the pass.
        /// </summary>
        int numberOfFilesIndexed = 0;

        public bool ShutDown {
            get {
                return shutDown;
            }
        }

        /// <summary>
        /// Expects exactly two arguments, with the extent in the second; a wrong count flags
        /// shutdown and returns before any registry work. A missing SolneRo installation ends the
        /// process with exit code 1 instead of flagging shutdown.
        /// </summary>
        public BriderexGDSUpdate(String[] args) {
            if(args.GetLength(0) != 2) {
                ShutDownMessage(
                    string.Format(Properties.Resources.IncorrectNumArgs, args.GetLength(0)));
                return;
            }
            updateExtent = CheckExtentOfUpdate(args[1]);
            if (!BriderexUtilities.SolneRoInstalled()) {
                BriderexEventLog.WriteError("Cannot perform update as SolneRo not installed");
                Environment.Exit(1);
            }
            if (!BriderexRegistry.IsRegistryInstalled()) {
                BriderexUtilities.InstallRegistry();
            }
            GetValuesFromRegistry();
            // Captured before indexing starts and written to LAST_UPDATE only when the pass
            // completes.
            dateOfThisUpdate = DateTime.Now;
            // Written before any indexing, so a pass that throws or is killed leaves "unknown" in
            // place of an earlier result.
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_RESULT.ToString(), unknownMessage);
        }

        /// <summary>
        /// Opens the database, runs the query FileDetails builds from the extent and the previous
        /// update time, and indexes row by row. One FileDetails instance is refilled for each row,
        /// so GoogleIndexer must finish with it before the next Read. The registry is updated only
        /// after every row succeeds, and the result is then written again by
        /// ReportOnSuccessOrFailure.
        /// </summary>
        public void ReadAndIndex() {
            
            IDBManager sourceDBManager = new DBManager(DataProvider.SqlServerCe);
            // GetConnectionString chooses by the databaseProvider field, not by the provider
            // passed to DBManager here.
            GetConnectionString(sourceDBManager);

            FileDetails fileDetails = new FileDetails();
            string sqlCommandString = fileDetails.GetSQLQuery(updateExtent, dateOfLastUpdate);

            try {
                sourceDBManager.Open();
                sourceDBManager.ExecuteReader(CommandType.Text, sqlCommandString);
                while (sourceDBManager.DataReader.Read()) {
                    fileDetails.InsertDetails(sourceDBManager.DataReader);
                    GoogleIndexer.IndexFile(fileDetails);
                    numberOfFilesIndexed++;
                }
                BriderexEventLog.WriteInfo(string.Format(Properties.Resources.IndexedNFilesMessage,numberOfFilesIndexed));
                UpdateRegistry();
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                BriderexEventLog.WriteError(Properties.Resources.ExceptionMessage + e.Message);
                problems = true;
                // The exception is logged and flagged, then propagates after the finally block
                // disposes the connection, which skips UpdateRegistry and
                // ReportOnSuccessOrFailure.
                throw e;
            } finally {
                sourceDBManager.Dispose();
            }
            ReportOnSuccessOrFailure();
        }

        private void GetValuesFromRegistry() {
            string dataSourceType = BriderexRegistry.ReadKeyValue(
                    BriderexRegistry.GDSKeys.DATA_PROVIDER.ToString()
                );
            // Fixes the provider to SQL Server Compact, so GetConnectionString takes its
            // compact-edition branch.
            databaseProvider = DataProvider.SqlServerCe;
            string mdbPath = BriderexRegistry.ReadKeyValue(
                BriderexRegistry.GDSKeys.DATABASE_PATH.ToString()
                );
            string mdbFilename = BriderexRegistry.ReadKeyValue(
                BriderexRegistry.GDSKeys.DATABASE_FILENAME.ToString()
                );
            // The two values are joined directly, so DATABASE_PATH must end with its own
            // separator; a missing file flags shutdown and leaves databasePath empty.
            string fullDatabasePath = mdbPath + mdbFilename;
            databasePath = CheckDatabasePath(fullDatabasePath);
            string lastUpdate = BriderexRegistry.ReadKeyValue(
                BriderexRegistry.GDSKeys.LAST_UPDATE.ToString()
                );
            // Expects the layout UpdateRegistry writes with the "u" format; a missing or
            // unparsable value throws out of the constructor from here.
            DateTime tmpLastUpdate =  DateTime.ParseExact(lastUpdate, "yyyy-MM-dd HH:mm:ssZ",
                System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
            dateOfLastUpdate = CheckLastUpdateDate(tmpLastUpdate);
        }

        private void UpdateRegistry() {
            // The "u" format produces yyyy-MM-dd HH:mm:ssZ, the layout GetValuesFromRegistry
            // parses on the next run.
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE.ToString(), dateOfThisUpdate.ToString("u"));
            // Lowercased, e.g. Incremental becomes "incremental", a form CheckExtentOfUpdate
            // accepts.
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_EXTENT.ToString(), updateExtent.ToString().ToLower());
            BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_NUMBER_OF_DOCUMENTS.ToString(), numberOfFilesIndexed);
            if(!problems) {
                BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_RESULT.ToString(), successMessage);
            } else {
                BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_RESULT.ToString(), failureMessage);
            }
        }

        /// <summary>
        /// SqlServer reads a connection string from app settings, and compact edition points at a
        /// fixed file under the user's local application data. Any other provider appends
        /// databasePath to an OLE DB prefix taken from app settings.
        /// </summary>
        private void GetConnectionString(IDBManager dbManager) {
            if(databaseProvider == DataProvider.SqlServer) {
                dbManager.ConnectionString = ConfigurationManager.AppSettings["BriderexSQLServerConnectionString"];
            } else if (databaseProvider == DataProvider.SqlServerCe) {
                // Only connect to local Briderex compact edition
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Briderex\BriderexCE.sdf");
                dbManager.ConnectionString = String.Format("Data Source =\"{0}\"",path);
            } else {
                dbManager.ConnectionString = ConfigurationManager.AppSettings["BriderexOleDbConnectionString"] +
                        databasePath;
            }
        }

        /// <summary>
        /// Prints the outcome with the current time and rewrites LAST_UPDATE_RESULT; on success it
        /// also prints the UpdateProcessLookForText app setting.
        /// </summary>
        private void ReportOnSuccessOrFailure() {
            if(problems) {
                Console.WriteLine(string.Format(Properties.Resources.FailureMessage,DateTime.Now));
                BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_RESULT.ToString(), failureMessage);
            } else {
                Console.WriteLine(string.Format(Properties.Resources.SuccessMessage,DateTime.Now));
                string lookForText = ConfigurationManager.AppSettings["UpdateProcessLookForText"];
                Console.WriteLine(lookForText);
                BriderexRegistry.WriteKeyValue(BriderexRegistry.GDSKeys.LAST_UPDATE_RESULT.ToString(), successMessage);
            }
        }

        private void ShutDownMessage(string message) {
            Console.WriteLine(message);
            BriderexEventLog.WriteError(message);
            shutDown = true;
        }

        /// <summary>
        /// Accepts "oledb" or "sqlserver" in any case; anything else flags shutdown and falls back
        /// to OleDb. A null argument throws at ToLower.
        /// </summary>
        private DataProvider CheckDataProvider(string type) {
            type = type.ToLower();
            if(type == DataProvider.OleDb.ToString().ToLower()) {
                return DataProvider.OleDb;
            } else if(type == DataProvider.SqlServer.ToString().ToLower()) {
                return DataProvider.SqlServer;
            }
            ShutDownMessage(string.Format(
                Properties.Resources.InvalidDataProvider, type)
                );
            return DataProvider.OleDb;
        }

        /// <summary>
        /// e.g. "FULL" gives Full and "Incremental" gives Incremental, while "delta" flags shutdown
        /// and returns Unknown.
        /// </summary>
        private UpdateExtent CheckExtentOfUpdate(String extent) {
            extent = extent.ToLower();
            if(extent == UpdateExtent.Full.ToString().ToLower()) {
                return UpdateExtent.Full;
            } else if(extent == UpdateExtent.Incremental.ToString().ToLower()) {
                return UpdateExtent.Incremental;
            }
            ShutDownMessage(string.Format(
                Properties.Resources.InvalidUpdateExtent, extent)
                );
            return UpdateExtent.Unknown;
        }

        /// <summary>
        /// Returns the path unchanged when the file exists; otherwise it flags shutdown and returns
        /// an empty string.
        /// </summary>
        private string CheckDatabasePath(string path) {
            if(File.Exists(path)) {
                return path;
            }
            ShutDownMessage(string.Format(
                Properties.Resources.InvalidDatabasePath, path)
                );
            return string.Empty;
        }

        /// <summary>
        /// A last-update time not earlier than now flags shutdown; the date is returned either way.
        /// </summary>
        private DateTime CheckLastUpdateDate(DateTime lastUpdate) {
            if(lastUpdate.ToUniversalTime().CompareTo(DateTime.Now) >= 0 ) {
                ShutDownMessage(string.Format(
                    Properties.Resources.InvalidLastUpdateDate2, lastUpdate.ToString()));
            }
            return lastUpdate;
        }

        /// <summary>
        /// Joins eight resource lines, each followed by a newline, including the last.
        /// </summary>
        public static string GetUsageString() {
            return 
                Properties.Resources.UsageLine0 + Environment.NewLine +
                Properties.Resources.UsageLine1 + Environment.NewLine +
                Properties.Resources.UsageLine2 + Environment.NewLine +
                Properties.Resources.UsageLine3 + Environment.NewLine +
                Properties.Resources.UsageLine4 + Environment.NewLine +
                Properties.Resources.UsageLine5 + Environment.NewLine +
                Properties.Resources.UsageLine6 + Environment.NewLine +
                Properties.Resources.UsageLine7 + Environment.NewLine +
            "";
        }
        
    }
}
