// STAND-IN: not SQL Server's client library. It defines the System.Data.SqlClient members that
// LanguageTool calls and hands them on to SQLite through Mono.Data.Sqlite. The connection
// string's "server" names a folder and "database" the file <database>.db in it; uid and pwd are
// not checked. What SQL Server has and SQLite lacks is made up here: the sysobjects and syscolumns
// catalogs, and the nested join form "A JOIN B JOIN C ON c1 ON c2".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlException : Exception
    {
        internal SqlException(string message, Exception inner) : base(message, inner) { }
    }

    public class SqlConnection
    {
        internal readonly SqliteConnection Inner;

        public SqlConnection(string connectionString)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) parts[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            string server, database;
            parts.TryGetValue("server", out server);
            parts.TryGetValue("database", out database);
            string file = Path.Combine(server ?? ".", database + ".db");
            Inner = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True");
        }

        public void Open()
        {
            try
            {
                Inner.Open();
                using (var cmd = Inner.CreateCommand())
                {
                    // The catalogs SQL Server keeps: a table's id is its name.
                    cmd.CommandText =
                        "CREATE TEMP VIEW sysobjects AS SELECT name AS id, name FROM main.sqlite_master WHERE type = 'table';" +
                        "CREATE TEMP VIEW syscolumns AS SELECT m.name AS id, c.name AS name " +
                        "FROM main.sqlite_master AS m, pragma_table_info(m.name) AS c WHERE m.type = 'table';";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class SqlParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        public int Count { get { return Items.Count; } }

        public void AddWithValue(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }

    public class SqlCommand
    {
        // "JOIN B AS b JOIN C AS c ON x = y ON" : the inner join gets the first ON.
        private static readonly Regex NestedJoin = new Regex(
            @"(JOIN\s+)(\w+\s+AS\s+\w+\s+(?:INNER\s+)?JOIN\s+\w+\s+AS\s+\w+\s+ON\s+[\w.]+\s*=\s*[\w.]+)(\s+ON\s)",
            RegexOptions.IgnoreCase);

        public SqlCommand() : this(null, null) { }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            Parameters = new SqlParameterCollection();
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        private SqliteCommand Build()
        {
            var cmd = Connection.Inner.CreateCommand();
            cmd.CommandText = NestedJoin.Replace(CommandText, "$1($2)$3");
            foreach (var p in Parameters.Items)
                cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
            return cmd;
        }

        public SqlDataReader ExecuteReader()
        {
            try
            {
                return new SqlDataReader(Build().ExecuteReader());
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        public int ExecuteNonQuery()
        {
            try
            {
                using (var cmd = Build())
                    return cmd.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlDataReader(SqliteDataReader reader)
        {
            inner = reader;
        }

        public bool Read()
        {
            return inner.Read();
        }

        public object this[int i]
        {
            get { return inner.GetValue(i); }
        }

        // Column names are matched without regard to case, as SQL Server's default collation does.
        public object this[string name]
        {
            get
            {
                for (int i = 0; i < inner.FieldCount; i++)
                    if (string.Equals(inner.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                        return inner.GetValue(i);
                throw new IndexOutOfRangeException(name);
            }
        }

        public void Close()
        {
            inner.Close();
        }
    }
}
