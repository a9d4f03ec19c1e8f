using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.SqlClient;
using System.Linq;
using VALMEBEX.Update.Extensions;

namespace SetSqlServerFullRecoveryExtension
{
    [Export(typeof(IUpdateExtension))]
    public class SetSqlServerFullRecoveryExtension : ISetSqlServerFullRecoveryExtension, IUpdateExtensionV1, IUpdateExtension
    {
        private IExtensionsLogger log;
        private string connectionString;

        /// <summary>
        /// Name of the extension
        /// </summary>
        public string Name
        {
            get { return "Set the FM database to FULL RECOVERY"; }
        }

        /// <summary>
        /// Specifies whether the extension should be run once
        /// </summary>
        /// <remarks>
        /// If true, the extension will be run once and once only
        /// </remarks>
        public bool RunOnce
        {
            // Runs on every update. This is only harmless because the SQL skips databases that
            // already use FULL.
            get { return false; }
        }

        /// <summary>
        /// Runs the extension under normal circumstances
        /// </summary>
        /// <param name="log">Logger to use</param>
        /// <param name="connectionString">Database connection to use</param>
        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            this.connectionString = connectionString;
            return SetFullRecovery();
        }

        private bool SetFullRecovery()
        {
            bool success = true;
            log.LogStart(null);

            using (var connection = new SqlConnection(this.connectionString))
            {
                connection.Open();
                
                var databaseNames = GetAllFmDatabasesNames(connection).ToList();
                foreach (var databaseName in databaseNames)
                {
                    // The name is bracket-quoted with "]" doubled because ALTER DATABASE cannot
                    // take a parameter. If no database matches @name, the subquery yields NULL,
                    // the comparison is not true, and nothing is altered.
                    var cmd = new SqlCommand($@"IF((SELECT recovery_model_desc FROM sys.databases WHERE name = @name) <> 'FULL')
                                        BEGIN
                                           ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET RECOVERY FULL
                                        END", connection);
                    cmd.Parameters.AddWithValue("@name", databaseName);
                    // A failure is logged and marks the overall result false, but the loop carries
                    // on with the remaining databases.
                    try
                    {
                        cmd.ExecuteNonQuery();
                        log.LogEnd($"SQL Server database [{databaseName}] successfully configured");
                    }
                    catch (Exception ex)
                    {
                        log.LogEnd($"Failed to configure SQL Server database [{databaseName}]:\n" + ex.Message);
                        success = false;
                    }
                }
                return success;
            } 
        }

        /// <summary>
        /// A lazy iterator: the primary name is returned before any query runs. The caller reads it
        /// to the end before altering any database, since the connection takes no other command
        /// while the reader is open.
        /// </summary>
        private IEnumerable<string> GetAllFmDatabasesNames(SqlConnection connection)
        {
            var builder = new SqlConnectionStringBuilder(this.connectionString);
            var primaryDatabaseName = builder.InitialCatalog;

            // The catalog from the connection string always comes first, so the main database is
            // handled even when no document databases exist.
            yield return primaryDatabaseName;

            var sql = @"SELECT name
                    FROM sys.databases
                    WHERE name like @pattern
                    ORDER BY name DESC";

            using (var cmd = new SqlCommand(sql, connection))
            {
                // Matches names such as "<primary>.Documents.<anything>". The "." characters are
                // literal in LIKE, and "%" matches the rest of the name.
                cmd.Parameters.AddWithValue("@pattern", primaryDatabaseName + ".Documents.%");
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0); 
                    }
                }
            }
        }
    }
}
