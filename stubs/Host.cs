// Stand-in for the host platform that loads the plug-in: only the members that the plug-in
// calls, its data work done on SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace FLEXYGO.Configuration.Tokens
{
    public class ConfToken
    {
        private readonly string siteRoot;

        public ConfToken(string siteRoot) => this.siteRoot = siteRoot;

        /// <summary>
        /// Maps a site path such as "~/models/staff", or one relative to the site root, to a
        /// file-system path under the site root.
        /// </summary>
        public string MapPath(string path) => Path.Combine(siteRoot, path.TrimStart('~', '/', '\\'));

        public string MapImagePath(string path) => MapPath(path);
    }
}

namespace FLEXYGO.Data
{
    public class DataManager
    {
        private readonly string connectionString;

        public DataManager(string connectionStringName) => connectionString = ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;

        public DataTable DataTable(string sql, params object[] values)
        {
            using (var connection = new SqliteConnection(connectionString))
            using (var adapter = new SqliteDataAdapter(Command(connection, sql, values)))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public void ExecuteSql(string sql, params object[] values)
        {
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        public object GetValue(string sql, params object[] values)
        {
            var table = DataTable(sql, values);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        // Values are bound in order as @p0, @p1, ...
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }
    }
}

namespace FLEXYGO.Objects
{
    using FLEXYGO.Configuration.Tokens;
    using FLEXYGO.Data;

    public interface IEntity { }

    /// <summary>
    /// The records of an object's table, registered in the configuration database, that satisfy
    /// the where clause.
    /// </summary>
    public class EntityCollection : List<DataRow>
    {
        public EntityCollection(string objectName, string where, ConfToken confToken)
        {
            var dmConfig = new DataManager("ConfConnectionString");
            var table = dmConfig.GetValue("SELECT TableName FROM Objects WHERE ObjectName = @p0", objectName);

            AddRange(dmConfig.DataTable("SELECT * FROM " + table + " WHERE " + where).Rows.Cast<DataRow>());
        }
    }
}

namespace FLEXYGO.Processing
{
    using FLEXYGO.Configuration.Tokens;

    public class ProcessManager
    {
        public class ProcessHelper
        {
            public Dictionary<string, object> Data = new Dictionary<string, object>();
            public ConfToken ConfToken;
            public bool Success;
            public Exception LastException;
            public string WarningMessage;
        }
    }
}

namespace FLEXYGO.Utilities.General
{
    public static class Extensions
    {
        public static bool IsBlank(this object value) => value == null || value == DBNull.Value || (value is string text && string.IsNullOrWhiteSpace(text));
    }
}
