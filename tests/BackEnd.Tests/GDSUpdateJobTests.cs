/*
 * Runs GDSUpdate.exe once per command line on a fresh TestMachine and checks its printed output,
 * exit code, registry values, event log and the event files written for each document sent. Each
 * test gets its own machine, disposed after it, so no registration or catalogue carries over
 * between tests. The cases cover the usage text, registering and unregistering the plugin, full
 * and incremental updates, and the mistakes that stop an update before anything is sent.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Each job of GDSUpdate.exe, started under Mono on a temporary machine.
    /// </summary>
    public class GDSUpdateJobTests : IDisposable
    {
        private const string usageLine = "GDSUpdate.exe (will run";
        private readonly TestMachine machine = new TestMachine();

        public void Dispose()
        {
            machine.Dispose();
        }

        [Fact]
        public void NoArgumentHelpAndUnknownArgumentPrintTheUsage()
        {
            // An empty argument list, -help and an unrecognised switch are all expected to print
            // the same usage text.
            Assert.StartsWith(usageLine, machine.GDSUpdate(""));
            Assert.StartsWith(usageLine, machine.GDSUpdate("-help"));
            Assert.StartsWith(usageLine, machine.GDSUpdate("-index"));
        }

        [Fact]
        public void RegisterAddsThePluginAndTheProtocolOnce()
        {
            // Empty output means success; a second -register is expected to fail because a GUID
            // that already has a component is refused.
            Assert.Equal("", machine.GDSUpdate("-register"));
            Assert.True(machine.PluginRegistered);
            Assert.True(machine.ProtocolKeyExists);

            Assert.Contains("the Google plugin failed to register", machine.GDSUpdate("-register"));
        }

        [Fact]
        public void UnregisterRemovesBothAndReportsAPluginThatIsNotRegistered()
        {
            machine.GDSUpdate("-register");
            Assert.Equal("", machine.GDSUpdate("-unregister"));
            Assert.False(machine.PluginRegistered);
            Assert.False(machine.ProtocolKeyExists);

            // The second unregister is expected to print the COM error name, so the error code is
            // expected in the message and not only a generic failure.
            Assert.Contains("Google Desktop Search service.E_COMPONENT_NOT_REGISTERED: ", machine.GDSUpdate("-unregister"));
        }

        [Fact]
        public void FullUpdateSendsEveryFileWithItsThumbnail()
        {
            machine.CreateCatalogue();
            machine.AddRecord(1, "beach photo.png", new DateTime(2026, 12, 1, 10, 0, 0), TestMachine.Image(218, 100));
            machine.AddRecord(2, "notes.txt", new DateTime(2026, 12, 1, 10, 0, 0));
            // Record 3 is a folder and record 4 is a bare Node row of size 10. Three events are
            // expected: the two files and the bare row, whose URI has an empty file name and only
            // FileSize in its query, with the folder left out.
            machine.AddRecord(3, "Photos", new DateTime(2026, 12, 1, 10, 0, 0), null, true);
            machine.Execute("INSERT INTO Node (ID, Created, Modified, Accessed, Size, IsFolder) VALUES (4, $date, $date, $date, 10, 0)",
                "$date", new DateTime(2026, 11, 2, 9, 0, 0));
            machine.GDSUpdate("-register");

            string output = machine.GDSUpdate("-update Full");

            Assert.Contains("Briderex Desktop Search data updated successfully", output);
            Assert.Contains("Search Google Desktop for \"DL Document\"", output);
            Assert.Equal("3", machine.RegistryValue("LAST_UPDATE_NUMBER_OF_DOCUMENTS"));
            Assert.Equal("success", machine.RegistryValue("LAST_UPDATE_RESULT"));
            Assert.Equal(3, machine.SentEvents().Count);
            string photo = machine.SentEvents()[0];
            // The file name's space is expected encoded as +, followed by the media fields as a
            // query string.
            Assert.Contains("uri=briderex://d/beach+photo.png?MediaTitle=Holiday&MediaType=DVD&FileSize=2048&", photo);
            Assert.Contains("title=beach photo.png", photo);
            Assert.Contains("thumbnail_format=image/jpeg", photo);
            using (Bitmap thumbnail = new Bitmap(Path.Combine(machine.StandInFolder, "events", "event00001.thumbnail")))
            {
                // The 218 by 100 image halves to 109 by 50 to fit the width of 109, and white
                // padding brings the height to 75, as the pixel checks in RuleTests confirm.
                Assert.Equal(new Size(109, 75), thumbnail.Size);
            }
            // The text file has no image, so its event is expected to carry no thumbnail property
            // at all.
            Assert.DoesNotContain("thumbnail", machine.SentEvents()[1]);
            Assert.Contains("uri=briderex://d/?FileSize=10&", machine.SentEvents()[2]);
        }

        [Fact]
        public void IncrementalUpdateSendsOnlyMediaCaughtSinceTheLastUpdate()
        {
            machine.CreateCatalogue();
            machine.AddRecord(1, "old.txt", new DateTime(2020, 1, 1));
            machine.GDSUpdate("-register");
            machine.GDSUpdate("-update Incremental");
            // The first incremental run is expected to send old.txt, so the starting last-update
            // time must lie before its catch date.
            Assert.Single(machine.SentEvents());

            // A catch date one hour ahead of now lies after the last-update time the first run
            // stored, however coarse the clock.
            machine.AddRecord(2, "new.txt", DateTime.Now.AddHours(1));
            machine.GDSUpdate("-update Incremental");

            Assert.Equal(2, machine.SentEvents().Count);
            Assert.Contains("title=new.txt", machine.SentEvents()[1]);
            Assert.Equal("incremental", machine.RegistryValue("LAST_UPDATE_EXTENT"));
            // The count covers only the document sent on this run, not a running total.
            Assert.Equal("1", machine.RegistryValue("LAST_UPDATE_NUMBER_OF_DOCUMENTS"));
        }

        [Fact]
        public void MistakesAreReportedAndNothingIsSent()
        {
            Assert.Contains("Two arguments must be supplied to the executable", machine.GDSUpdate("-update"));

            // Before a catalogue exists the update is expected to exit with 1 and report the cause
            // in the event log rather than in its output.
            machine.GDSUpdate("-update Full");
            Assert.Equal(1, machine.LastExitCode);
            Assert.Contains("SolneRo not installed", machine.EventLog());

            machine.CreateCatalogue();
            machine.AddRecord(1, "notes.txt", new DateTime(2026, 12, 1));
            // The expected message quotes the argument in lower case.
            Assert.Contains("'sometimes' is not a recognised UpdateExtent", machine.GDSUpdate("-update Sometimes"));

            // With a catalogue but no -register, sending is expected to fail on the unregistered
            // component, leave LAST_UPDATE_RESULT as unknown and write no event file.
            Assert.Contains("is not registered", machine.GDSUpdate("-update Full"));
            Assert.Equal("unknown", machine.RegistryValue("LAST_UPDATE_RESULT"));
            Assert.Empty(machine.SentEvents());
        }
    }
}
