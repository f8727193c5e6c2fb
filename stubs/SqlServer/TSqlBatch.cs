// Part of the SQL Server stand-in: runs one T-SQL batch on SQLite. IF/ELSE and BEGIN/END are
// interpreted here; every other statement is translated into SQLite's dialect and run there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class TSqlBatch
    {
        private static readonly Regex Token = new Regex(@"\s+|N?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|@@?\w+|\w+|[<>!]=|<>|\S");

        private static readonly HashSet<string> Starters = new HashSet<string> { "IF", "ELSE", "BEGIN", "END", "SELECT", "INSERT", "CREATE", "ALTER", ";" };

        /// <summary>
        /// The catalogs that the library and Entity Framework ask for, as views over SQLite's own.
        /// </summary>
        private const string Catalogs =
            "CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, 1 AS uid FROM main.sqlite_master WHERE type IN ('table', 'view');" +
            "CREATE TEMP VIEW SYS_tables AS SELECT name FROM main.sqlite_master WHERE type = 'table';" +
            "CREATE TEMP VIEW SYS_views AS SELECT name FROM main.sqlite_master WHERE type = 'view';" +
            "CREATE TEMP VIEW SYS_indexes AS SELECT name FROM main.sqlite_master WHERE type = 'index';" +
            "CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM main.sqlite_master WHERE type IN ('table', 'view');" +
            "CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM main.sqlite_master m, pragma_table_info(m.name) c WHERE m.type IN ('table', 'view');" +
            "CREATE TEMP TABLE SYS_databases (name TEXT);";

        private readonly SqliteConnection db;
        private readonly string dataFolder;
        private readonly IDictionary<string, object> parameters;
        private readonly Action<SqliteDataReader> onResult;
        private List<string> tokens;
        private int pos;

        /// <summary>
        /// onResult gets the reader of each statement that ran (null for CREATE DATABASE).
        /// </summary>
        public TSqlBatch(SqliteConnection db, string dataFolder, IDictionary<string, object> parameters, Action<SqliteDataReader> onResult)
        {
            this.db = db;
            this.dataFolder = dataFolder;
            this.parameters = parameters;
            this.onResult = onResult;
        }

        public static string DatabaseFile(string dataFolder, string name)
        {
            return Path.Combine(dataFolder, name + ".db");
        }

        /// <summary>
        /// Sets up a new connection: the catalog views and db_id().
        /// </summary>
        public static void Prepare(SqliteConnection db, string dataFolder)
        {
            // db_id gives 1 for every database that has a file and null for any other; SQL Server
            // gives each database its own id, so only whether the result is null means anything
            // here.
            db.CreateFunction("db_id", (string name) => File.Exists(DatabaseFile(dataFolder, name)) ? 1 : (long?)null);
            SqliteCommand command = db.CreateCommand();
            command.CommandText = Catalogs;
            command.ExecuteNonQuery();
        }

        public void Run(string sql)
        {
            tokens = Token.Matches(sql).Select(m => m.Value)
                .Where(t => !char.IsWhiteSpace(t[0]))
                .Select(t => t.StartsWith("N'") ? t.Substring(1) : t).ToList();
            pos = 0;
            while (pos < tokens.Count)
            {
                Statement(true);
            }
        }

        private string Upper(int index)
        {
            return index < tokens.Count ? tokens[index].ToUpperInvariant() : "";
        }

        /// <summary>
        /// Runs (or, with run false, only passes over) one statement, IF or BEGIN block.
        /// </summary>
        private void Statement(bool run)
        {
            string word = Upper(pos);
            if (word == ";")
            {
                pos++;
            }
            else if (word == "BEGIN")
            {
                pos++;
                while (pos < tokens.Count && Upper(pos) != "END")
                {
                    Statement(run);
                }
                pos++;
            }
            else if (word == "IF")
            {
                pos++;
                string condition = string.Join(" ", Translate(Take(), out _));
                bool holds = run && Convert.ToInt64(Command("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END").ExecuteScalar()) == 1;
                Statement(holds);
                if (Upper(pos) == "ELSE")
                {
                    pos++;
                    Statement(run && !holds);
                }
            }
            else
            {
                List<string> statement = Take();
                if (run)
                {
                    Execute(statement);
                }
            }
        }

        /// <summary>
        /// Takes the tokens up to where the next statement starts; T-SQL needs no semicolons.
        /// </summary>
        private List<string> Take()
        {
            List<string> taken = new List<string>();
            string first = Upper(pos);
            int depth = 0;
            bool values = false;
            for (; pos < tokens.Count; pos++)
            {
                string word = Upper(pos);
                // A SELECT goes on a CREATE VIEW or an INSERT that has no VALUES.
                if (taken.Count > 0 && depth == 0 && Starters.Contains(word) && !(word == "SELECT" && (first == "CREATE" || (first == "INSERT" && !values))))
                {
                    break;
                }
                depth += word == "(" ? 1 : word == ")" ? -1 : 0;
                values |= word == "VALUES";
                taken.Add(tokens[pos]);
            }
            return taken;
        }

        private static string Unbracket(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        /// <summary>
        /// Rewrites one statement's tokens where T-SQL and SQLite part. identity is the column
        /// declared IDENTITY, if any.
        /// </summary>
        private static List<string> Translate(List<string> s, out string identity)
        {
            List<string> o = new List<string>();
            identity = null;
            int depth = 0, limitDepth = -1;
            string limit = null;
            for (int i = 0; i < s.Count; i++)
            {
                string word = s[i].ToUpperInvariant();
                string next = i + 1 < s.Count ? s[i + 1].ToUpperInvariant() : "";
                if (next == "." && (word == "DBO" || word == "[DBO]"))
                {
                    i++;
                }
                else if (next == "." && (word == "SYS" || word == "INFORMATION_SCHEMA"))
                {
                    o.Add(word + "_" + s[i + 2]);
                    i += 2;
                }
                else if (word == "SYSDATABASES")
                {
                    o.Add("SYS_databases");
                }
                else if ((word == "WITH" || word == "IDENTITY") && next == "(")
                {
                    // Index options are dropped; an identity column is filled by a trigger.
                    if (word == "IDENTITY")
                    {
                        identity = o[o.Count - 2];
                    }
                    for (int open = 0; s[i] != ")" || --open > 0; i++)
                    {
                        open += s[i] == "(" ? 1 : 0;
                    }
                    if (word == "IDENTITY" && i + 2 < s.Count && s[i + 1].ToUpperInvariant() == "NOT")
                    {
                        i += 2;
                    }
                }
                else if (word == "(" && next == "MAX")
                {
                    i += 2;
                }
                else if (word == "TOP")
                {
                    // TOP is read as TOP ( n ), with the count two tokens on, and becomes a LIMIT
                    // at the end of its query or subquery; SQL Server also accepts TOP n without
                    // parentheses.
                    limit = s[i + 2];
                    limitDepth = depth;
                    i += 3;
                }
                else if (word == "@@ROWCOUNT")
                {
                    o.Add("changes()");
                }
                else if (word == "SCOPE_IDENTITY")
                {
                    o.Add("last_insert_rowid");
                }
                else if (word == "+" && (o.Last().StartsWith("'") || next.StartsWith("'")))
                {
                    o.Add("||");
                }
                else if (word != "CLUSTERED" && word != "NONCLUSTERED")
                {
                    if (word == ")" && depth == limitDepth)
                    {
                        o.Add("LIMIT " + limit);
                        limitDepth = -1;
                    }
                    depth += word == "(" ? 1 : word == ")" ? -1 : 0;
                    // SQL Server takes a table constraint after a column without a comma.
                    if (word == "CONSTRAINT" && o.Last() != "," && o.Last() != "(")
                    {
                        o.Add(",");
                    }
                    o.Add(s[i]);
                    if (word == "INSERT" && next != "INTO")
                    {
                        o.Add("INTO");
                    }
                }
            }
            if (limitDepth == 0)
            {
                o.Add("LIMIT " + limit);
            }
            return o;
        }

        private void Execute(List<string> statement)
        {
            if (statement.Count > 2 && statement[0].ToUpperInvariant() == "CREATE" && statement[1].ToUpperInvariant() == "DATABASE")
            {
                // CREATE DATABASE makes an empty file, ignores any options and replaces a file
                // that is already there; SQL Server fails with an error when the database already
                // exists.
                File.Create(DatabaseFile(dataFolder, Unbracket(statement[2]))).Dispose();
                onResult(null);
                return;
            }
            List<string> o = Translate(statement, out string identity);
            List<string> sqls = new List<string>();
            int add = o.FindIndex(t => t.ToUpperInvariant() == "ADD");
            if (o[0].ToUpperInvariant() == "ALTER" && add > 0)
            {
                // SQLite adds one column a statement.
                int depth = 0;
                List<string> column = new List<string>();
                foreach (string t in o.Skip(add + 1).Append(","))
                {
                    depth += t == "(" ? 1 : t == ")" ? -1 : 0;
                    if (t == "," && depth == 0)
                    {
                        sqls.Add(string.Join(" ", o.Take(add)) + " ADD COLUMN " + string.Join(" ", column));
                        column.Clear();
                    }
                    else
                    {
                        column.Add(t);
                    }
                }
            }
            else
            {
                sqls.Add(string.Join(" ", o));
            }
            if (identity != null)
            {
                string table = o[2];
                sqls.Add("CREATE TRIGGER [" + Unbracket(table) + "_identity] AFTER INSERT ON " + table + " WHEN NEW." + identity +
                         " IS NULL BEGIN UPDATE " + table + " SET " + identity + " = NEW.rowid WHERE rowid = NEW.rowid; END");
            }
            foreach (string sql in sqls)
            {
                using (SqliteCommand command = Command(sql))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    onResult(reader);
                }
            }
        }

        private SqliteCommand Command(string sql)
        {
            // sysdatabases is rebuilt from the .db files in the data folder before each statement
            // that names it, so it lists only databases that have a file.
            if (sql.Contains("SYS_databases"))
            {
                SqliteCommand refresh = db.CreateCommand();
                refresh.CommandText = "DELETE FROM SYS_databases";
                refresh.ExecuteNonQuery();
                refresh.CommandText = "INSERT INTO SYS_databases VALUES (@name)";
                foreach (string file in Directory.GetFiles(dataFolder, "*.db"))
                {
                    refresh.Parameters.Clear();
                    refresh.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(file));
                    refresh.ExecuteNonQuery();
                }
            }
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }
}
