// Stand-in for the RedefineImpossible data-access library (not served): connections and plain SQL execution.
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace RedefineImpossible
{
    /// <summary>
    /// Runs SQL on the MySQL-dialect server named by the EXPRESS_DB environment variable.
    /// </summary>
    public static class Database
    {
        public const string ConnectionStringVariable = "EXPRESS_DB";
        public const string DefaultConnectionString = "Server=127.0.0.1;Port=3306;Database=express_core;User ID=express;Password=express;";

        /// <summary>
        /// Read on every call, so a change of EXPRESS_DB applies to the next connection.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(ConnectionStringVariable);
                if (string.IsNullOrWhiteSpace(value))
                    value = DefaultConnectionString;

                var builder = new MySqlConnectionStringBuilder(value);
                // Placeholders left in a method body are user variables, not missing parameters.
                builder.AllowUserVariables = true;
                // UPDATE reports the rows it matched, which Save uses to tell update from insert.
                builder.UseAffectedRows = false;
                builder.ConvertZeroDateTime = true;
                return builder.ConnectionString;
            }
        }

        internal static MySqlConnection Open()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// One table per result set; statements without a result set give none.
        /// </summary>
        public static DataSet ExecuteQuery(string sql)
        {
            return Fill(sql, null);
        }

        public static int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, null);
        }

        internal static DataSet Fill(string sql, IEnumerable<MySqlParameter> parameters)
        {
            using (var connection = Open())
            using (var command = CreateCommand(connection, sql, parameters))
            using (var adapter = new MySqlDataAdapter(command))
            {
                var data = new DataSet();
                adapter.Fill(data);
                return data;
            }
        }

        internal static DataTable FillTable(string sql, IEnumerable<MySqlParameter> parameters)
        {
            DataSet data = Fill(sql, parameters);
            return data.Tables.Count > 0 ? data.Tables[0] : new DataTable();
        }

        internal static int ExecuteNonQuery(string sql, IEnumerable<MySqlParameter> parameters)
        {
            using (var connection = Open())
            using (var command = CreateCommand(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs an INSERT and returns the auto-increment id it generated.
        /// </summary>
        internal static long ExecuteInsert(string sql, IEnumerable<MySqlParameter> parameters)
        {
            using (var connection = Open())
            using (var command = CreateCommand(connection, sql, parameters))
            {
                command.ExecuteNonQuery();
                return command.LastInsertedId;
            }
        }

        private static MySqlCommand CreateCommand(MySqlConnection connection, string sql, IEnumerable<MySqlParameter> parameters)
        {
            var command = new MySqlCommand(sql, connection);
            if (parameters != null)
            {
                foreach (MySqlParameter parameter in parameters)
                    command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
