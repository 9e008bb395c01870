/*
 * Turns one row of a catalogue database query into the strings and thumbnail a desktop search
 * indexer needs. GetSQLQuery supplies the SELECT text, and each row it returns is passed to
 * InsertDetails. InsertDetails reads the columns by position, fits any stored image to a 109 by 75
 * JPEG through FixedSize, and then builds the two metadata strings from the fields it has just
 * filled. The properties and getters only hand back that stored state, so they reflect the last
 * row inserted and read as null or default before the first call.
 */
using System;
using System.Data;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using SolneRo.GDSUpdate.Properties;
using SolneRo.Google.Desktop;
using SolneRo.Google.Desktop.Schemas;
using System.IO;

namespace SolneRo.GDSUpdate
{
public class FileDetails
{
    // For use with Indexable.MetaInfoQuery
    private string name;
    private string comments;
    private DateTime dateCreated;
    private DateTime dateModified;
    private DateTime dateLastAccessed;
    private string size;
    private string mediaTitle;
    private string mediaType;
    private string subLocation;
    private DateTime dateCaught;
    private string ID;
    private string thumbnailID;

    // For use with Indexable.MetaInfoContent
    private bool thumbnailExists;
    private string metaInfoQuery;
    private string metaInfoContent;
    private byte[] thumbnailImage;

    private string protocol = "briderex";

    /// <summary>
    /// Column order is fixed because InsertDetails reads columns 0 to 12 by position, so a
    /// reordered or extra column shifts every field. A node with no Name gets the default text,
    /// folders are excluded, and the trailing space lets a filter be appended directly.
    /// </summary>
    private static string SQLQuery_OleDb = "SELECT IIf(IsNull(Node.Name),'SolneRo', Node.Name) AS Name, "
        + "Node.Comments, Node.Created, Node.Modified, Node.Accessed, Node.[Size], "
        + "Media.Name AS [Media Title], Media.MediaType AS [Media Type], Media.SubLocation AS Location, "
        + "Media.DateCaught AS [Date Caught], Node.ID, Node.ThumbnailID, "
        + "IIf(IsNull(Thumbnail.Image), null, Thumbnail.Image) AS Thumbnail "
        + "FROM (Node "
        + "  LEFT JOIN Media ON Node.MediaID = Media.ID)"
        + "  LEFT JOIN Thumbnail ON Node.ThumbnailID = Thumbnail.ID "
        + "WHERE (((Node.IsFolder) <> True)) ";

    /// <summary>
    /// Same columns in SQL Server syntax: IsNull takes the place of IIf, and the folder flag is
    /// compared with 1 instead of True.
    /// </summary>
    private static string SQLQuery_SqlServer = "SELECT IsNull(Node.Name,'SolneRo') AS Name, "
        + "Node.Comments, Node.Created, Node.Modified, Node.Accessed, Node.[Size], "
        + "Media.Name AS [Media Title], Media.MediaType AS [Media Type], Media.SubLocation AS Location, "
        + "Media.DateCaught AS [Date Caught], Node.ID, Node.ThumbnailID, "
        + "IsNull(Thumbnail.Image, null) AS Thumbnail "
        + "FROM (Node "
        + "  LEFT JOIN Media ON Node.MediaID = Media.ID)"
        + "  LEFT JOIN Thumbnail ON Node.ThumbnailID = Thumbnail.ID "
        + "WHERE (((Node.IsFolder) <> 1)) ";

    /// <summary>
    /// Compact Edition form with no null defaults, so a null Name reaches InsertDetails as DBNull
    /// and is stored as an empty string.
    /// </summary>
    private static string SQLQuery_SqlServerCE = "SELECT Node.Name AS Name, "
        + "Node.Comments, Node.Created, Node.Modified, Node.Accessed, Node.[Size], "
        + "Media.Name AS [Media Title], Media.MediaType AS [Media Type], Media.SubLocation AS Location, "
        + "Media.DateCaught AS [Date Caught], Node.ID, Node.ThumbnailID, "
        + "Thumbnail.Image AS Thumbnail "
        + "FROM (Node "
        + "  LEFT JOIN Media ON Node.MediaID = Media.ID)"
        + "  LEFT JOIN Thumbnail ON Node.ThumbnailID = Thumbnail.ID "
        + "WHERE (((Node.IsFolder) <> 1)) ";

    /// <summary>
    /// Clamp range for the update date used by the SQL Server filters; see DateWithinSQLBounds.
    /// </summary>
    private static DateTime SQLEarliest = new DateTime(2000, 1, 1);
    private static DateTime SQLLatest = new DateTime(3000, 12, 31);

    public FileDetails()
    {
    }   

    /// <summary>
    /// Columns 2, 3 and 4 must be non-null dates, because calling GetDateTime on DBNull throws. A
    /// null string column reads as empty, and the date caught of a node with no media row as
    /// DateTime.MinValue.
    /// </summary>
    public void InsertDetails(IDataReader reader)
    {
        name = reader.GetValue(0).ToString();
        comments = reader.GetValue(1).ToString();
        dateCreated = reader.GetDateTime(2);
        dateModified = reader.GetDateTime(3);
        dateLastAccessed = reader.GetDateTime(4);
        size = reader.GetValue(5).ToString();
        mediaTitle = reader.GetValue(6).ToString();
        mediaType = reader.GetValue(7).ToString();
        subLocation = reader.GetValue(8).ToString();
        dateCaught = reader.IsDBNull(9) ? DateTime.MinValue : reader.GetDateTime(9);
        ID = reader.GetValue(10).ToString();
        thumbnailID = reader.GetValue(11).ToString();
        // A DBNull image means no thumbnail. Otherwise the bytes are resized, and a null result
        // from an unreadable image or a value that is not a byte array clears the flag again.
        if (reader.GetValue(12) is DBNull) {
            thumbnailExists = false;
            thumbnailImage = null;
        }
        else {
            thumbnailExists = true;
            thumbnailImage = GetThumbnailFromDatabase(reader);
            if(thumbnailImage == null) {
                thumbnailExists = false;
            }
        }
        // Both builders read the fields set above, so they must run last. The string fields are
        // never null here, because each came from ToString.
        BuildMetaInfoQuery();
        BuildMetaInfoContent();
    }

    /// <summary>
    /// Resizes a supplied image properly without loss in quality due to overlarge or underlarge images
    /// </summary>
    /// <param name="imgPhoto">The original image in byte[]</param>
    /// <param name="Width">The desired width</param>
    /// <param name="Height">The desired height</param>
    /// <returns>Resized, unloss-less optimized image</returns>
    private static byte[] FixedSize(byte[] imgPhoto, int Width, int Height)
    {
        try
        {       
            MemoryStream inputMemStream = new MemoryStream(imgPhoto);
            MemoryStream outputMemStream = new System.IO.MemoryStream();

            Bitmap image = new Bitmap(inputMemStream);
            int sourceWidth = image.Width;
            int sourceHeight = image.Height;
            float ratio = 0;
            int sourceX = 0, sourceY = 0, destX = 0, destY = 0;

            // These are the scale factors per axis, and the smaller one keeps the whole image
            // inside the target box. E.g. 200x100 into 109x75 gives W=0.545 and H=0.75, so
            // ratio=0.545 and the image is drawn 109x54. destY=(75-54.5)/2=10.25, which
            // Convert.ToInt16 rounds to 10.
            float nPercentW = (float)Width / sourceWidth;
            float nPercentH = (float)Height / sourceHeight;

            // if we have to pad the height pad both the top and the bottom
            // with the difference between the scaled height and the desired height
            if (nPercentH < nPercentW)
            {
                // Height is the limiting axis, so the drawn image fills the full height and destX
                // centres it horizontally.
                ratio = nPercentH;
                destX = System.Convert.ToInt16((Width - (sourceWidth * ratio)) / 2);
            }
            else
            {
                // Width is the limiting axis, or both ratios are equal, so the image spans the
                // full width and destY centres it vertically.
                ratio = nPercentW;
                destY = System.Convert.ToInt16((Height - (sourceHeight * ratio)) / 2);
            }
            int destWidth = (int)(sourceWidth * ratio);
            int destHeight = (int)(sourceHeight * ratio);

            // The canvas is always exactly Width by Height, and the white clear fills the bands
            // left around the scaled image.
            Bitmap bitm = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            bitm.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            Graphics g = Graphics.FromImage(bitm);
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Draw image with new width and height
            g.DrawImage(image, new Rectangle(destX, destY, destWidth, destHeight),
                new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight),
                GraphicsUnit.Pixel);
            // Saved as JPEG, which matches the format GetThumbnailFormat reports.
            bitm.Save(outputMemStream, ImageFormat.Jpeg);
            g.Dispose();
            bitm.Dispose();
            image.Dispose();
            return outputMemStream.ToArray();
        }
        catch
        {
            // Any failure, such as bytes that do not decode as an image, yields null, which
            // InsertDetails treats as no thumbnail.
            return null;
        }
    }

    /// <summary>
    /// Reads the image column by name. A value that is not a byte array returns null instead of
    /// throwing, and any other exception propagates.
    /// </summary>
    private byte[] GetThumbnailFromDatabase(IDataReader reader)
    {
        byte[] databaseImage;
        try {
            databaseImage = (byte[])reader["Thumbnail"];
        }
        catch (InvalidCastException) {
            return null;
        }

        // 109 by 75 is the box every stored image is fitted into.
        return FixedSize(databaseImage, 109, 75);
    }

    /// <summary>
    /// Builds key=value pairs, each followed by '&amp;', so the result ends with a trailing
    /// '&amp;'. Media title, type, location and ID are skipped when blank, while size and
    /// last-modified are always written. E.g. title Disc1, blank type and location, and size 2048
    /// give the File_MediaTitle text=Disc1&amp;, then the File_Size text=2048&amp;, then the
    /// last-modified pair and the ID pair if present.
    /// </summary>
    private void BuildMetaInfoQuery()
    {
        StringBuilder message = new StringBuilder();
        // MediaTitle
        if (mediaTitle.Trim().Length > 0) {
            message.Append(Resources.File_MediaTitle);
            message.Append("=");
            message.Append(mediaTitle);
            message.Append("&");
        }
        // MediaType
        if (mediaType.Trim().Length > 0) {
            message.Append(Resources.File_MediaType);
            message.Append("=");
            message.Append(mediaType);
            message.Append("&");
        }
        // Location
        if (subLocation.Trim().Length > 0) {
            message.Append(Resources.File_MediaSlot);
            message.Append("=");
            message.Append(subLocation);
            message.Append("&");
        }
        // Size
        message.Append(Resources.File_Size);
        message.Append("=");
        message.Append(size);
        message.Append("&");
        // DateModified
        message.Append(Resources.File_LastModified);
        message.Append("=");
        // Uses the current culture's default date format, unlike the "u" format used in
        // BuildMetaInfoContent.
        message.Append(dateModified.ToString());
        message.Append("&");
        // File ID
        if (ID.Trim().Length > 0) {
            message.Append(Resources.File_ID);
            message.Append("=");
            message.Append(ID);
            message.Append("&");            
        }

        metaInfoQuery = message.ToString();
    }

    /// <summary>
    /// Builds an HTML fragment of bold-labelled lines through FormatItem, and comments appear here
    /// but not in the query string. Blank title, type, comments or location are skipped. Date
    /// caught is always shown, so a node with no media row shows DateTime.MinValue as 0001-01-01
    /// 00:00:00Z.
    /// </summary>
    private void BuildMetaInfoContent()
    {
        StringBuilder message = new StringBuilder();
        // MediaTitle
        if (mediaTitle.Trim().Length > 0)
            message.Append(FormatItem(Resources.File_MediaTitle, mediaTitle));
        // MediaType
        if (mediaType.Trim().Length > 0)
            message.Append(FormatItem(Resources.File_MediaType, mediaType));
        // Comments
        if (comments.Trim().Length > 0)
            message.Append(FormatItem(Resources.File_Comments, comments));
        // Location
        if (subLocation.Trim().Length > 0)
            message.Append(FormatItem(Resources.File_MediaSlot, subLocation));
        // DateCaught
        message.Append(FormatItem(Resources.File_DateCaught, dateCaught.ToString("u")));
        // Size
        message.Append(FormatItem(Resources.File_Size, size));
        // DateModified
        message.Append(FormatItem(Resources.File_LastModified, dateModified.ToString("u")));

        metaInfoContent = message.ToString();
    }

    /// <summary>
    /// Produces one line; for example, title Size and value 2048 give &lt;b&gt;Size:
    /// &lt;/b&gt;2048&lt;br&gt;.
    /// </summary>
    private static string FormatItem(string Title, string Value)
    {
        return string.Format("<b>{0}: </b>{1}<br>", Title, Value);
    }

    /// <summary>
    /// A full update returns the base query for the dialect named by dbType with no date filter.
    /// Any other extent appends a filter that keeps only rows whose Media.DateCaught is later than
    /// dateOfLastUpdate, because DATEDIFF(s, caught, last) is negative exactly then. Nodes with no
    /// media row have a null DateCaught, so the comparison is unknown and those rows are left out.
    /// </summary>
    public string GetSQLQuery(UpdateExtent updateExtent, DateTime dateOfLastUpdate)
    {
        string sql;
        string dbType = "sqlserverce";

        if (updateExtent == UpdateExtent.Full && dbType == "sqlserver")
            return SQLQuery_SqlServer;
        if (updateExtent == UpdateExtent.Full && dbType == "sqlserverce")
            return SQLQuery_SqlServerCE;
        if (updateExtent == UpdateExtent.Full && dbType == "oledb")
            return SQLQuery_OleDb;

        if (dbType == "sqlserver") {
            dateOfLastUpdate = DateWithinSQLBounds(dateOfLastUpdate);
            // The "s" format gives yyyy-MM-ddTHH:mm:ss, an ISO 8601 form that CONVERT reads the
            // same way whatever the server language.
            sql = SQLQuery_SqlServer + "AND  (DATEDIFF(s, Media.DateCaught, "
                    + "CONVERT(DATETIME, '" + string.Format("{0:s}", dateOfLastUpdate) + "')) < 0)";
        }
        else if (dbType == "sqlserverce") {
            dateOfLastUpdate = DateWithinSQLBounds(dateOfLastUpdate);
            sql = SQLQuery_SqlServerCE + "AND  (DATEDIFF(s, Media.DateCaught, "
                    + "CONVERT(DATETIME, '" + string.Format("{0:s}", dateOfLastUpdate) + "')) < 0)";
        }
        else {
            // Access form: "u" yields yyyy-MM-dd HH:mm:ssZ, and taking the first 19 characters
            // drops the trailing Z inside the #...# literal. This branch does not clamp the date.
            sql = SQLQuery_OleDb
                    + " AND (DateDiff('s',Media.DateCaught, "
                    + "CDate(#" + dateOfLastUpdate.ToString("u").Substring(0, 19) + "#)) < 0)";
        }

        return sql;
    }

    /// <summary>
    /// Clamps the date to the range from SQLEarliest to SQLLatest, keeping the literal within what
    /// SQL Server's datetime type can hold. E.g. DateTime.MinValue, which is year 1, becomes
    /// SQLEarliest.
    /// </summary>
    DateTime DateWithinSQLBounds(DateTime date)
    {
        if (date < SQLEarliest)
            return SQLEarliest;
        if (date > SQLLatest)
            return SQLLatest;
        return date;
    }

    public bool ThumbnailToBeIncluded
    {
        get { return thumbnailExists; }
    }

    /// <summary>
    /// Returns the resized JPEG bytes, or null whenever ThumbnailToBeIncluded is false.
    /// </summary>
    public byte[] GetThumbnail()
    {
        return thumbnailImage;
    }

    public Indexable.ThumbnailFormats GetThumbnailFormat()
    {
        return Indexable.ThumbnailFormats.ImageJpeg;
    }

    /// <summary>
    /// Multi-line dump of every field and both built strings, one labelled line each.
    /// </summary>
    public override string ToString()
    {
        return "\nName:         " + name
                + "\nComments:     " + comments
                + "\nCreated:      " + dateCreated.ToString()
                + "\nModified:     " + dateModified.ToString()
                + "\nAccessed:     " + dateLastAccessed.ToString()
                + "\nSize:         " + size
                + "\nMedia Volume: " + mediaTitle
                + "\nMedia Type:   " + mediaType
                + "\nLocation:     " + subLocation
                + "\nDate Caught:  " + dateCaught
                + "\nID:           " + ID
                + "\nThumbnailID:  " + thumbnailID
                + "\n\nMetaInfoQuery:\n" + metaInfoQuery
                + "\n\nMetaInfoContent:\n" + metaInfoContent;
    }
    #region                       --  GoogleSchemaConstants Properties  --
    public string Name
    {
        get { return name; }
    }

    public string Size
    {
        get { return size; }
    }

    /// <summary>
    /// Formatted with the current culture's default date pattern.
    /// </summary>
    public string DateModified
    {
        get { return dateModified.ToString(); }
    }
    public string MetaInfoQuery
    {
        get { return metaInfoQuery; }
    }

    public string MetaInfoContent
    {
        get { return metaInfoContent; }
    }
    public string Protocol
    {
        // Must match the "briderex" key that ProtocolRegistry creates, so that indexed links open
        // through the helper.
        get { return protocol; }
    }
    #endregion
}
}
