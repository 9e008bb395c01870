// Stand-in for SQL Server Compact's SqlCeConnection, which runs on Windows only. The .sdf
// catalogue is an SQLite file here, opened through Microsoft.Data.Sqlite.
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : SqliteConnection
    {
        /// <summary>
        /// Backslashes in the Data Source become this system's directory separator.
        /// </summary>
        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set { base.ConnectionString = value == null ? null : value.Replace('\\', Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// Opens the file and gives SQLite the DATEDIFF of T-SQL, in seconds.
        /// </summary>
        public override void Open()
        {
            base.Open();
            CreateFunction<string, string, string, long?>("DATEDIFF", (datePart, startDate, endDate) =>
            {
                if (startDate == null || endDate == null)
                {
                    return null;
                }
                if (datePart != "s")
                {
                    throw new NotSupportedException("DATEDIFF " + datePart);
                }
                return (long)(DateTime.Parse(endDate, CultureInfo.InvariantCulture) -
                    DateTime.Parse(startDate, CultureInfo.InvariantCulture)).TotalSeconds;
            });
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }
    }
}
