/*
 * Builds a throwaway machine under a fresh temp folder so tests can run the built programs without
 * touching real state. Start points Mono's registry, event log and XDG data home at folders under
 * Root, and the query members read those folders back afterwards. AddRecord needs the tables that
 * CreateCatalogue makes from Catalogue.sql in the SQLite file at CatalogueFile. Dispose deletes
 * the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace BackEnd.Tests
{
    /// <summary>
    /// A temporary folder that stands for one machine: its registry, event log, local application
    /// data (the catalogue and the Google Desktop stand-in) and the programs started on it.
    /// </summary>
    public sealed class TestMachine : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form is 32 hex digits without hyphens, so each instance gets its own
        /// folder and machines never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));

        public static string BinFolder
        {
            // The test output folder, which also has to hold Catalogue.sql and GDSUpdate.exe.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string DataHome
        {
            get { return Path.Combine(Root, "data"); }
        }

        public string CatalogueFile
        {
            get { return Path.Combine(DataHome, "Briderex", "BriderexCE.sdf"); }
        }

        public string StandInFolder
        {
            get { return Path.Combine(DataHome, "GoogleDesktopStandIn"); }
        }

        public void CreateCatalogue()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CatalogueFile));
            // The folder is made first because opening the connection can create the database file
            // but not its folder.
            Execute(File.ReadAllText(Path.Combine(BinFolder, "Catalogue.sql")));
        }

        /// <summary>
        /// One file on its own medium, with a thumbnail where an image is given.
        /// </summary>
        public void AddRecord(int id, string name, DateTime dateCaught, byte[] image = null, bool isFolder = false)
        {
            // Each record gets its own Media row, keyed by the same id that the Node row refers
            // back to.
            Execute("INSERT INTO Media VALUES ($id, 'Holiday', 'DVD', '', $caught)", "$id", id, "$caught", dateCaught);
            if (image != null)
            {
                Execute("INSERT INTO Thumbnail VALUES ($id, $image)", "$id", id, "$image", image);
            }
            // Node dates are fixed, so only dateCaught varies between records; the last column is
            // the Thumbnail id when an image was stored and NULL otherwise.
            Execute("INSERT INTO Node VALUES ($id, $name, '', $date, $date, $date, 2048, $folder, $id, $thumbnail)",
                "$id", id, "$name", name, "$date", new DateTime(2026, 11, 2, 9, 0, 0), "$folder", isFolder,
                "$thumbnail", image == null ? (object)DBNull.Value : id);
        }

        /// <summary>
        /// Parameters come as name-value pairs, so ("$id", 5, "$caught", d) binds two values; each
        /// call opens and closes its own connection.
        /// </summary>
        public void Execute(string sql, params object[] parameters)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + CatalogueFile))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns a solid red PNG of the given size, for use as thumbnail bytes.
        /// </summary>
        public static byte[] Image(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Starts a command in the build's folder on this machine, as the README does.
        /// </summary>
        public Process Start(string command, string arguments, bool redirect = true)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(command, arguments);
            startInfo.WorkingDirectory = BinFolder;
            startInfo.UseShellExecute = false;
            // With redirect off, output goes to the console and StandardOutput can't be read; Run
            // uses the default true.
            startInfo.RedirectStandardOutput = redirect;
            // These variables send the child's registry, event log and local data into Root
            // instead of the real machine.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Root, "eventlog");
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Runs a command to its end and returns what it printed.
        /// </summary>
        public string Run(string command, string arguments)
        {
            using (Process process = Start(command, arguments))
            {
                // Output is read to its end before waiting, so a child that fills the pipe isn't
                // left blocked while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                LastExitCode = process.ExitCode;
                return output;
            }
        }

        public string GDSUpdate(string arguments)
        {
            return Run("mono", "GDSUpdate.exe " + arguments);
        }

        public int LastExitCode { get; private set; }

        public string RegistryValue(string name)
        {
            // The values file for the briderex key under LocalMachine in the redirected registry;
            // gives null when the file or the named value is missing.
            string file = Path.Combine(Root, "registry", "LocalMachine", "software", "briderex", "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            return XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public bool ProtocolKeyExists
        {
            get { return Directory.Exists(Path.Combine(Root, "registry", "ClassesRoot", "briderex")); }
        }

        public bool PluginRegistered
        {
            // True only when the components folder holds exactly one file.
            get { return Directory.Exists(Path.Combine(StandInFolder, "components")) && Directory.GetFiles(Path.Combine(StandInFolder, "components")).Length == 1; }
        }

        /// <summary>
        /// The events sent to the Google Desktop stand-in, oldest first.
        /// </summary>
        public List<string> SentEvents()
        {
            string folder = Path.Combine(StandInFolder, "events");
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            // Sorting by full path gives send order only as far as the file names sort that way;
            // with no events folder the list is empty.
            return Directory.GetFiles(folder, "*.txt").OrderBy(f => f).Select(File.ReadAllText).ToList();
        }

        public string EventLog()
        {
            return string.Join("\n", EventLogEntries());
        }

        public int EventLogCount(string message)
        {
            return EventLogEntries().Count(entry => entry.Contains(message));
        }

        private IEnumerable<string> EventLogEntries()
        {
            string folder = Path.Combine(Root, "eventlog");
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            // Reads every .log file in any subfolder, in no set order.
            return Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText);
        }

        /// <summary>
        /// Waits up to the given seconds for the condition, and returns it.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 200 ms; a seconds of 0 still tests the condition.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end; )
            {
                Thread.Sleep(200);
            }
            // Checked once more after the deadline so a condition that turns true at the end still
            // counts.
            return condition();
        }

        public void Dispose()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
