/*
 * Runs the service's installer under Mono's installutil and the service itself under mono-service,
 * then watches the event log, the registry and the files of the events sent. The service test
 * drives the whole life cycle through Unix signals to the process id read from the lock file. It
 * expects an incremental update after a catalogue write, none while paused, one again after
 * continuing, a log entry when the catalogue is deleted, and a stop on TERM. The finally block
 * sends KILL, so a failed assertion leaves no service process running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The service's installer and the service under mono-service, on a temporary machine.
    /// </summary>
    public class ServiceJobTests : IDisposable
    {
        private const string changedMessage = "The SolneRo catalogue file changed";
        private const string indexedMessage = "SolneRo documents in Google Desktop Search";
        private readonly TestMachine machine = new TestMachine();

        public void Dispose()
        {
            machine.Dispose();
        }

        [Fact]
        public void InstallerAsksForAnInteractiveServiceInItsOwnProcess()
        {
            // The installer's advapi32 calls are expected to show in the output with the service
            // name and type 0x110, own process plus interactive.
            string output = machine.Run("mono", "/usr/lib/mono/4.5/installutil.exe SolneRoGoogleDesktopSearch.exe");

            Assert.Equal(0, machine.LastExitCode);
            Assert.Contains("ChangeServiceConfigA: BriderexGoogleDesktopService, service type 0x110", output);
        }

        [Fact]
        public void ServiceRunsAnUpdateOnAWriteUnlessPausedAndStops()
        {
            machine.CreateCatalogue();
            machine.AddRecord(1, "first.txt", new DateTime(2020, 1, 1));
            machine.GDSUpdate("-register");
            machine.GDSUpdate("-update Full");
            string lockFile = Path.Combine(machine.Root, "service.lock");
            // The launcher process is waited for first, then the event log is polled until the
            // start message appears once.
            machine.Start("mono-service", "-l:" + lockFile + " SolneRoGoogleDesktopSearch.exe", false).WaitForExit();
            Assert.True(TestMachine.WaitFor(() => machine.EventLogCount("The SolneRo GDS Service started") == 1, 20));
            string pid = File.ReadAllText(lockFile).Trim();
            try
            {
                // Changes within TimeSpanAllowed of the service's start are not acted on.
                Thread.Sleep(6000);
                machine.AddRecord(2, "second.txt", DateTime.Now);
                // The first indexed message comes from the full update run before the service
                // started, the second from this write.
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount(indexedMessage) == 2, 20));
                Assert.Equal(1, machine.EventLogCount(changedMessage));
                Assert.Equal("incremental", machine.RegistryValue("LAST_UPDATE_EXTENT"));
                Assert.Contains("title=second.txt", machine.SentEvents()[1]);

                // USR1 pauses the service and USR2 continues it; while paused, the third write
                // must not add a second change message.
                Signal("USR1", pid);
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount("The SolneRo GDS Service paused") == 1, 10));
                machine.AddRecord(3, "third.txt", DateTime.Now);
                Thread.Sleep(6000);
                Assert.Equal(1, machine.EventLogCount(changedMessage));

                Signal("USR2", pid);
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount("The SolneRo GDS Service continued") == 1, 10));
                // The pause lets the continue take effect before the fourth write, which is
                // expected to give the third indexed message and the second change message.
                Thread.Sleep(1000);
                machine.AddRecord(4, "fourth.txt", DateTime.Now);
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount(indexedMessage) == 3, 20));
                Assert.Equal(2, machine.EventLogCount(changedMessage));

                File.Delete(machine.CatalogueFile);
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount("The SolneRo catalogue file was deleted") == 1, 10));

                Signal("TERM", pid);
                Assert.True(TestMachine.WaitFor(() => machine.EventLogCount("The SolneRo GDS Service stopped") == 1, 10));
            }
            finally
            {
                Signal("KILL", pid);
            }
        }

        private static void Signal(string signal, string pid)
        {
            Process.Start("kill", "-" + signal + " " + pid).WaitForExit();
        }
    }
}
