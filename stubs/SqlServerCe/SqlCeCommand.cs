// Stand-in for SQL Server Compact's SqlCeCommand, which runs on Windows only. It turns the T-SQL
// that SQLite lacks into a form that SQLite runs.
using System;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeCommand : SqliteCommand
    {
        /// <summary>
        /// DATEDIFF(s, a, b) takes its date part as text, and CONVERT(DATETIME, x) becomes (x).
        /// </summary>
        public override string CommandText
        {
            get { return base.CommandText; }
            set
            {
                string text = Regex.Replace(value ?? "", @"DATEDIFF\(\s*(\w+)\s*,", "DATEDIFF('$1',", RegexOptions.IgnoreCase);
                base.CommandText = Regex.Replace(text, @"CONVERT\(\s*DATETIME\s*,", "(", RegexOptions.IgnoreCase);
            }
        }
    }
}
