// Stand-in for the Access database engine (ACE OLE DB, Windows only): the System.Data.OleDb
// classes the program calls, compiled into the program so they win over the framework's
// (CS0436), handing on to SQLite through Mono.Data.Sqlite. The connection string's Data Source
// is the SQLite file; `?` parameters bind by position, as in OLE DB.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal SqliteConnection cv_Connection;

        public OleDbConnection(string m_ConnectionString)
        {
            string dataSource = "";
            foreach (string part in m_ConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    dataSource = part.Substring(eq + 1).Trim();
                }
            }
            // SQLite opens the file itself, outside Mono's path mapping, so backslashes are turned
            // into this system's separator here.
            dataSource = dataSource.Replace('\\', Path.DirectorySeparatorChar);
            cv_Connection = new SqliteConnection("Data Source=" + dataSource + ";Version=3;FailIfMissing=True");
        }

        public void Open()
        {
            cv_Connection.Open();
        }

        public void Close()
        {
            cv_Connection.Close();
        }

        public void Dispose()
        {
            cv_Connection.Dispose();
        }
    }

    public class OleDbParameterCollection
    {
        private readonly SqliteCommand cv_Command;

        internal OleDbParameterCollection(SqliteCommand m_Command)
        {
            cv_Command = m_Command;
        }

        // OLE DB ignores the name and binds by position; an unnamed SQLite parameter does the same.
        public void AddWithValue(string m_Name, object m_Value)
        {
            cv_Command.Parameters.Add(new SqliteParameter { Value = m_Value });
        }
    }

    public class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand cv_Command;

        public OleDbCommand(string m_Sql, OleDbConnection m_Connection)
        {
            cv_Command = new SqliteCommand(m_Sql, m_Connection.cv_Connection);
            Parameters = new OleDbParameterCollection(cv_Command);
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(cv_Command.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return cv_Command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            cv_Command.Dispose();
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly SqliteDataReader cv_Reader;

        internal OleDbDataReader(SqliteDataReader m_Reader)
        {
            cv_Reader = m_Reader;
        }

        public bool Read()
        {
            return cv_Reader.Read();
        }

        public string GetString(int m_Index)
        {
            return Convert.ToString(cv_Reader.GetValue(m_Index));
        }

        public object this[string m_Name]
        {
            get { return cv_Reader[m_Name]; }
        }

        public void Dispose()
        {
            cv_Reader.Dispose();
        }
    }

    public class OleDbDataAdapter
    {
        private readonly SqliteDataAdapter cv_Adapter;

        public OleDbDataAdapter(string m_Sql, OleDbConnection m_Connection)
        {
            cv_Adapter = new SqliteDataAdapter(m_Sql, m_Connection.cv_Connection);
        }

        public int Fill(DataSet m_DataSet)
        {
            return cv_Adapter.Fill(m_DataSet);
        }
    }
}
