using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using ParserInterfaces;
using SqlServerStandIn;
using Xunit;

namespace DataAccessLayer.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with a temporary data folder.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer server;

        public SqlServerFixture()
        {
            server = new StandInServer(0, folder);
            server.Start();
        }

        /// <summary>
        /// A SQL login to a database that no other test uses.
        /// </summary>
        public DatabaseInfo NewDatabase()
        {
            return new DatabaseInfo { ServerName = "127.0.0.1," + server.Port, DatabaseName = "Audit" + Guid.NewGuid().ToString("N"), UserName = "sa", Password = "secret" };
        }

        /// <summary>
        /// Two events that share their Component, Operation and ServerName.
        /// </summary>
        public static List<AuditEvent> Events()
        {
            return new List<AuditEvent>
            {
                new AuditEvent { Component = "Db", ObjectName = "Orders", ObjectType = "Table", Who = "ann", When = new DateTime(2024, 5, 1, 10, 0, 0), Operation = "Update", What = "price changed", Where = "host1", Severity = "High", ServerName = "srv1" },
                new AuditEvent { Component = "Db", ObjectName = "Stock", ObjectType = "View", Who = "bob", When = new DateTime(2024, 5, 2, 11, 30, 5), Operation = "Update", What = "view altered", Where = "host2", Severity = "Low", ServerName = "srv1" }
            };
        }

        /// <summary>
        /// Creates the database and runs the given statements in it, as a caller's own script would.
        /// </summary>
        public static void Prepare(DatabaseInfo info, params string[] statements)
        {
            using (SqlConnection master = new SqlConnection(ConnectionStringBuilder.BuildWithoutDatabase(info)))
            {
                master.Open();
                new SqlCommand("CREATE DATABASE [" + info.DatabaseName + "]", master).ExecuteNonQuery();
            }
            using (SqlConnection connection = new SqlConnection(ConnectionStringBuilder.BuildWithDatabase(info)))
            {
                connection.Open();
                foreach (string statement in statements)
                {
                    new SqlCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }

        public static object Scalar(DatabaseInfo info, string sql)
        {
            return Column(info, sql).FirstOrDefault();
        }

        /// <summary>
        /// The first column of every row the query returns, through a plain SqlCommand.
        /// </summary>
        public static List<object> Column(DatabaseInfo info, string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionStringBuilder.BuildWithDatabase(info)))
            {
                connection.Open();
                List<object> values = new List<object>();
                using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(reader.GetValue(0));
                    }
                }
                return values;
            }
        }

        public void Dispose()
        {
            server.Dispose();
            SqlConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
