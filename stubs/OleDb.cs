// Stand-in for System.Data.OleDb and the Microsoft Access Database Engine (ACE OLE DB provider):
// Mono does not implement OleDb and the Access engine does not exist here. Only the members that
// the program calls are kept, and the SQL is handed to SQLite through Mono.Data.Sqlite.
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection SqliteConnection;

        /// <summary>
        /// The Data Source of the connection string names the database file; its backslashes are
        /// turned into the system's separator, since SQLite opens the file itself.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            string dataSource = Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value;
            SqliteConnection = new SqliteConnection("Data Source=" + dataSource.Replace('\\', Path.DirectorySeparatorChar));
        }

        public void Open()
        {
            SqliteConnection.Open();
        }

        public void Close()
        {
            SqliteConnection.Close();
        }
    }

    public class OleDbCommand
    {
        /// <summary>
        /// The form in which Mono.Data.Sqlite stores a DateTime.
        /// </summary>
        internal const string SqliteDateFormat = "yyyy-MM-dd HH:mm:ss";
        private SqliteCommand SqliteCommand;
        public OleDbParameterCollection Parameters;

        /// <summary>
        /// Access date literals, #date# with the month first whatever the locale, become SQLite
        /// string literals in the stored form, so that they compare with the stored dates.
        /// </summary>
        public OleDbCommand(string sql, OleDbConnection connection)
        {
            sql = Regex.Replace(sql, "#([^#]*)#", m => "'" + DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture).ToString(SqliteDateFormat, CultureInfo.InvariantCulture) + "'");
            SqliteCommand = new SqliteCommand(sql, connection.SqliteConnection);
            Parameters = new OleDbParameterCollection(SqliteCommand.Parameters);
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(SqliteCommand.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return SqliteCommand.ExecuteNonQuery();
        }
    }

    public class OleDbParameterCollection
    {
        private SqliteParameterCollection SqliteParameters;

        internal OleDbParameterCollection(SqliteParameterCollection sqliteParameters)
        {
            SqliteParameters = sqliteParameters;
        }

        /// <summary>
        /// Parameters bind to the '?' markers in the order they are added. Access stores a date
        /// sent as text as a date, so a string in the current culture's general date/time form
        /// is bound as a DateTime.
        /// </summary>
        public void AddWithValue(string name, object value)
        {
            DateTime date;
            if (value is string && DateTime.TryParseExact((string)value, "G", CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            {
                value = date;
            }
            SqliteParameters.AddWithValue(name, value);
        }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader SqliteReader;

        internal OleDbDataReader(SqliteDataReader sqliteReader)
        {
            SqliteReader = sqliteReader;
        }

        public bool HasRows
        {
            get { return SqliteReader.HasRows; }
        }

        public bool Read()
        {
            return SqliteReader.Read();
        }

        public object this[string name]
        {
            get { return SqliteReader[name]; }
        }

        public object this[int index]
        {
            get { return SqliteReader[index]; }
        }

        public void Close()
        {
            SqliteReader.Close();
        }
    }
}
