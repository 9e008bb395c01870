/*
 * Checks FileDetails and the send checks of Indexable inside the test process, without launching
 * GDSUpdate.exe. Details builds a one-row DataTable of thirteen named columns, reads it through a
 * data reader and hands the reader to InsertDetails, so each test can vary the media type,
 * comments and image cell. The tests pin the SQL for each update extent, the query-string and HTML
 * forms of the metadata, thumbnail scaling and padding, and the order in which Send checks its
 * required properties.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using SolneRo.GDSUpdate;
using SolneRo.Google.Desktop;
using SolneRo.Google.Desktop.Schemas;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The rules that the update jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private static FileDetails Details(string mediaType, string comments, object image)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Name", "Comments", "Created", "Modified", "Accessed", "Size", "Media Title",
                "Media Type", "Location", "Date Caught", "ID", "ThumbnailID", "Thumbnail" })
            {
                // Created, Modified, Accessed and Date Caught are typed DateTime so the reader
                // returns DateTime values for them; the others are object, so the image cell can
                // hold a byte array, a string or DBNull.
                table.Columns.Add(column, column.StartsWith("Date") || column == "Created" || column == "Modified" || column == "Accessed"
                    ? typeof(DateTime) : typeof(object));
            }
            DateTime date = new DateTime(2026, 11, 2, 9, 0, 0);
            // Location is a single space, which the metadata test expects to be left out like an
            // empty field.
            table.Rows.Add("a.txt", comments, date, date, date, 10L, "Holiday", mediaType, " ", new DateTime(2026, 12, 1), 7, 3, image);
            FileDetails details = new FileDetails();
            using (IDataReader reader = table.CreateDataReader())
            {
                reader.Read();
                details.InsertDetails(reader);
            }
            return details;
        }

        [Fact]
        public void QueryTakesEveryFileForFullAndOnlyLaterMediaForIncremental()
        {
            FileDetails details = new FileDetails();
            string full = details.GetSQLQuery(UpdateExtent.Full, new DateTime(2026, 12, 1, 10, 0, 0));
            // A full update filters out only folders; the trailing space lets the incremental
            // clause be appended directly.
            Assert.EndsWith("WHERE (((Node.IsFolder) <> 1)) ", full);

            // The incremental clause keeps media caught after the given time: DATEDIFF in seconds
            // from DateCaught to that time is negative only when DateCaught is later.
            Assert.Equal(full + "AND  (DATEDIFF(s, Media.DateCaught, CONVERT(DATETIME, '2026-12-01T10:00:00')) < 0)",
                details.GetSQLQuery(UpdateExtent.Incremental, new DateTime(2026, 12, 1, 10, 0, 0)));
            // DateTime.MinValue and MaxValue are expected to be clamped to a fixed floor and
            // ceiling in the SQL literal.
            Assert.EndsWith("'2000-01-01T00:00:00')) < 0)", details.GetSQLQuery(UpdateExtent.Incremental, DateTime.MinValue));
            Assert.EndsWith("'3000-12-31T00:00:00')) < 0)", details.GetSQLQuery(UpdateExtent.Incremental, DateTime.MaxValue));
        }

        [Fact]
        public void MetadataSkipsBlankOptionalFields()
        {
            FileDetails details = Details("", "", DBNull.Value);
            string modified = new DateTime(2026, 11, 2, 9, 0, 0).ToString();

            // The query string skips the blank media type, comments and location, and DateCaught
            // appears only in the HTML; DateLastModified uses the current culture's default format
            // in the query but the universal "u" format in the HTML.
            Assert.Equal("MediaTitle=Holiday&FileSize=10&DateLastModified=" + modified + "&ID=7&", details.MetaInfoQuery);
            Assert.Equal("<b>MediaTitle: </b>Holiday<br><b>DateCaught: </b>2026-12-01 00:00:00Z<br>"
                + "<b>FileSize: </b>10<br><b>DateLastModified: </b>2026-11-02 09:00:00Z<br>", details.MetaInfoContent);

            details = Details("DVD", "sunny", DBNull.Value);
            Assert.StartsWith("MediaTitle=Holiday&MediaType=DVD&FileSize=10&", details.MetaInfoQuery);
            Assert.Contains("<b>MediaType: </b>DVD<br><b>Comments: </b>sunny<br><b>DateCaught", details.MetaInfoContent);
            // A DBNull image cell leaves ThumbnailToBeIncluded false.
            Assert.False(details.ThumbnailToBeIncluded);
        }

        [Fact]
        public void ThumbnailIsScaledAndPaddedWithWhiteOrLeftOutWhenUnreadable()
        {
            FileDetails wide = Details("", "", TestMachine.Image(218, 100));
            using (Bitmap thumbnail = new Bitmap(new MemoryStream(wide.GetThumbnail())))
            {
                // The wide image is halved to 109 by 50 and centred in 75 rows, so rows near the
                // top and bottom are white and the middle row keeps the image's red.
                Assert.Equal(new Size(109, 75), thumbnail.Size);
                Assert.True(thumbnail.GetPixel(54, 5).GetBrightness() > 0.9);
                Assert.True(thumbnail.GetPixel(54, 37).R > 200 && thumbnail.GetPixel(54, 37).G < 60);
                Assert.True(thumbnail.GetPixel(54, 70).GetBrightness() > 0.9);
            }
            FileDetails tall = Details("", "", TestMachine.Image(50, 100));
            using (Bitmap thumbnail = new Bitmap(new MemoryStream(tall.GetThumbnail())))
            {
                // The 50 by 100 image is scaled to a height of 75 and a width of about 37, so it
                // is centred across 109 columns and column 5 falls in the white padding.
                Assert.True(thumbnail.GetPixel(5, 37).GetBrightness() > 0.9);
                Assert.True(thumbnail.GetPixel(54, 37).R > 200 && thumbnail.GetPixel(54, 37).G < 60);
            }

            // Bytes that are not an image and a cell that is not a byte array are both expected to
            // leave the thumbnail out rather than throw.
            Assert.False(Details("", "", new byte[] { 1, 2, 3 }).ThumbnailToBeIncluded);
            Assert.False(Details("", "", "not an image").ThumbnailToBeIncluded);
        }

        [Fact]
        public void SendNamesTheRequiredPropertyThatIsNotSet()
        {
            WebPage page = new WebPage(new Plugin("Test", "Test", "{00000000-0000-0000-0000-000000000000}"));
            // URI is checked before Content, so with neither set the exception names URI; both
            // checks come before any COM call.
            Assert.Equal("URI", Assert.Throws<PropertyNotSetException>(() => page.Send(Indexable.EventFlags.None)).Message);

            page.URI = "briderex://d/a.txt?";
            Assert.Equal("Content", Assert.Throws<PropertyNotSetException>(() => page.Send(Indexable.EventFlags.None)).Message);
        }
    }
}
