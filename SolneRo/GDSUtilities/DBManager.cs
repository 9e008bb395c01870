/*
 * Wraps one ADO.NET connection, picked by provider, behind IDBManager so callers can set a
 * connection string, open the connection and run commands without naming a provider type. The
 * connection is created in the constructor and kept for the object's life. Each ExecuteReader
 * builds a command on it and stores the reader it returns, so DataReader gives the reader of the
 * most recent call. Callers must set ConnectionString and call Open before ExecuteReader. Dispose
 * closes that last reader, then disposes the connection.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace SolneRo.GDSUtilities
{
    public enum DataProvider
    {
        OleDb,
        SqlServer,
        SqlServerCe
    }

    public interface IDBManager : IDisposable
    {
        string ConnectionString { get; set; }
        IDataReader DataReader { get; }
        void Open();
        IDataReader ExecuteReader(CommandType commandType, string commandText);
    }

    /// <summary>
    /// One connection of the chosen provider and the reader of the last command run on it.
    /// </summary>
    public class DBManager : IDBManager
    {
        private IDbConnection connection;
        private IDataReader dataReader;

        public DBManager(DataProvider providerType)
        {
            // Any value other than OleDb and SqlServer, SqlServerCe included, gets a SQL Server
            // Compact connection.
            switch (providerType)
            {
                case DataProvider.OleDb:
                    connection = new OleDbConnection();
                    break;
                case DataProvider.SqlServer:
                    connection = new SqlConnection();
                    break;
                default:
                    connection = new SqlCeConnection();
                    break;
            }
        }

        public string ConnectionString
        {
            get { return connection.ConnectionString; }
            set { connection.ConnectionString = value; }
        }

        public IDataReader DataReader
        {
            get { return dataReader; }
        }

        public void Open()
        {
            connection.Open();
        }

        public IDataReader ExecuteReader(CommandType commandType, string commandText)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            dataReader = command.ExecuteReader();
            return dataReader;
        }

        public void Dispose()
        {
            // Only the reader of the last ExecuteReader call is held here; when no command was run
            // it is still null and only the connection is disposed.
            if (dataReader != null)
            {
                dataReader.Close();
            }
            connection.Dispose();
        }
    }
}
