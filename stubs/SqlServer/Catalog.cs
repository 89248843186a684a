// Stand-in for SQL Server, not the product: the server's catalog in an in-memory SQLite database, loaded
// from the data script, with the T-SQL forms the diagnostic sends mapped onto it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>An error that goes back to the client as a SQL Server error message.</summary>
    class ServerError : Exception
    {
        public ServerError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    /// <summary>One result set: column names and rows of SQLite values.</summary>
    class Result
    {
        public string[] Names;
        public List<object[]> Rows = new List<object[]>();
    }

    class Catalog
    {
        static readonly Regex Use = new Regex(@"^\s*use\s+(\[(?:[^\]]|\]\])+\]|[\w#$]+)\s*;?", RegexOptions.IgnoreCase);
        // Quoted text and identifiers are matched only to be left as they are.
        static readonly Regex Identifiers = new Regex(@"'(?:[^']|'')*'|""[^""]*""|\[[^\]]*\]|@@(\w+)|\b((?:master\.dbo|sys)\.\w+)", RegexOptions.IgnoreCase);
        static readonly Regex HelpDb = new Regex(@"\bexec(?:ute)?\s+sp_helpdb\b\s*(?:(@\w+|'(?:[^']|'')*')|\[((?:[^\]]|\]\])+)\]|(\w+))?", RegexOptions.IgnoreCase);
        const string Databases = "SELECT name, printf('%13.2f MB', (SELECT SUM(size) FROM \"sys.master_files\" f WHERE f.database_id = d.dbid) * 8 / 1024.0) AS db_size, "
            + "dbid, crdate AS created, cmptlevel AS compatibility_level FROM \"master.dbo.sysdatabases\" d WHERE name = {0};";
        const string Files = "SELECT f.name, f.file_id AS fileid, f.physical_name AS filename, g.name AS filegroup, (f.size * 8) || ' KB' AS size, "
            + "CASE f.type WHEN 1 THEN 'log only' ELSE 'data only' END AS usage FROM \"sys.master_files\" f "
            + "LEFT JOIN catalog_filegroups g ON g.database_id = f.database_id AND g.data_space_id = f.data_space_id WHERE f.database_id = DB_ID({0}) ORDER BY f.file_id;";

        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        // The database of the session whose batch is running: DB_ID() and the per-database views read it.
        string current = "master";

        public Catalog(string script)
        {
            db.Open();
            db.CreateFunction("DB_ID", () => DbId(current));
            db.CreateFunction("DB_ID", (string name) => DbId(name));
            db.CreateFunction("HAS_DBACCESS", (string name) => Scalar("SELECT has_dbaccess FROM \"master.dbo.sysdatabases\" WHERE name = $a", name));
            db.CreateFunction("DATABASEPROPERTYEX", (string name, string property) => Scalar("SELECT value FROM databasepropertyex WHERE name = $a AND property = $b", name, property));
            db.CreateFunction("SERVERPROPERTY", (string property) => Scalar("SELECT value FROM serverproperty WHERE property = $a", property));
            string database = current;
            Run(script, new Dictionary<string, object>(), ref database);
        }

        /// <summary>Runs one batch in the session's database; a leading USE changes that database.</summary>
        public List<Result> Run(string sql, IDictionary<string, object> parameters, ref string database)
        {
            current = database;
            for (Match m = Use.Match(sql); m.Success; m = Use.Match(sql))
            {
                string name = m.Groups[1].Value;
                name = name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
                if (DbId(name) == null)
                {
                    throw new ServerError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                }
                database = current = name;
                sql = sql.Substring(m.Length);
            }
            List<Result> results = new List<Result>();
            if (sql.Trim().Length == 0)
            {
                return results;
            }
            using (SqliteCommand cmd = new SqliteCommand(Translate(sql, parameters), db))
            {
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                }
                try
                {
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            Result result = new Result { Names = new string[reader.FieldCount] };
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                result.Names[i] = reader.GetName(i);
                            }
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            results.Add(result);
                        }
                        while (reader.NextResult());
                    }
                }
                catch (SqliteException e)
                {
                    throw new ServerError(50000 + e.SqliteErrorCode, e.Message);
                }
            }
            return results;
        }

        /// <summary>
        /// Maps T-SQL onto the SQLite catalog: @@NAME reads the server property '@@NAME', sys.x and
        /// master.dbo.x are the catalog tables and views of those names, and sp_helpdb answers its two
        /// result sets for one database (one result set of every database without a name).
        /// </summary>
        static string Translate(string sql, IDictionary<string, object> parameters)
        {
            sql = Identifiers.Replace(sql, m => m.Groups[1].Success ? "SERVERPROPERTY('@@" + m.Groups[1].Value + "')"
                : m.Groups[2].Success ? "\"" + m.Groups[2].Value + "\"" : m.Value);
            return HelpDb.Replace(sql, m =>
            {
                if (m.Groups[1].Success)
                {
                    return string.Format(Databases + Files, m.Groups[1].Value);
                }
                if (!m.Groups[2].Success && !m.Groups[3].Success)
                {
                    return string.Format(Databases, "name");
                }
                // A database named as an identifier is passed on as a parameter.
                parameters["@helpdb_name"] = m.Groups[2].Success ? m.Groups[2].Value.Replace("]]", "]") : m.Groups[3].Value;
                return string.Format(Databases + Files, "@helpdb_name");
            });
        }

        object DbId(string name) => Scalar("SELECT dbid FROM \"master.dbo.sysdatabases\" WHERE name = $a", name);

        object Scalar(string sql, object a, object b = null)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                cmd.Parameters.AddWithValue("$a", a ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$b", b ?? DBNull.Value);
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }
    }
}
