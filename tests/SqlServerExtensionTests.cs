/*
 * Checks the two SQL Server update extensions against a database seeded with one table per test.
 * Each test builds that table from a header string and row strings, then calls an extension's Run
 * with a recording logger and the connection string. It then reads cells back by table, row name
 * and column, and searches the logged text. Success gives true, a failed batch gives false with
 * the server's message logged, and an unreachable server makes Run throw a SqlException.
 */
using System.Data.SqlClient;
using Xunit;

namespace VALMEBEX.Update.Tests
{
    public class SqlServerExtensionTests
    {
        [Fact]
        public void ConfigureSqlServer_TurnsOnCmdShell_AndSwitchesAdvancedOptionsOffAgain()
        {
            // Both options start at 0. The test expects xp_cmdshell to end at 1 in both value and
            // value_in_use, so the change must be applied and not only stored, while show advanced
            // options ends back at 0.
            using (var sql = new SqlStandIn("[sys.configurations] name|value|value_in_use", "show advanced options|0|0", "xp_cmdshell|0|0"))
            {
                var log = new RecordingLogger();
                Assert.True(new ConfigureSqlServerExtension.ConfigureSqlServerExtension().Run(log, sql.ConnectionString));
                Assert.Equal("1", sql.Value("sys.configurations", "xp_cmdshell", "value"));
                Assert.Equal("1", sql.Value("sys.configurations", "xp_cmdshell", "value_in_use"));
                Assert.Equal("0", sql.Value("sys.configurations", "show advanced options", "value"));
                Assert.Equal("0", sql.Value("sys.configurations", "show advanced options", "value_in_use"));
                Assert.Contains("SQL Server successfully configured", log.Text);
            }
        }

        [Fact]
        public void ConfigureSqlServer_LogsAFailedBatchAsFalse_AndThrowsWhenItCannotConnect()
        {
            // Seeding only sys.databases leaves sys.configurations missing, so the batch fails and
            // the server's error text is expected in the log after a newline.
            using (var sql = new SqlStandIn("[sys.databases] name|recovery_model_desc"))
            {
                var log = new RecordingLogger();
                Assert.False(new ConfigureSqlServerExtension.ConfigureSqlServerExtension().Run(log, sql.ConnectionString));
                Assert.Contains("Failed to configure SQL Server:\nInvalid object name 'sys.configurations'.", log.Text);
            }
            // Outside the using block, an unreachable connection string makes Run throw rather
            // than return false, so connection errors are not turned into a false result.
            Assert.ThrowsAny<SqlException>(() => new ConfigureSqlServerExtension.ConfigureSqlServerExtension().Run(new RecordingLogger(), SqlStandIn.Unreachable()));
        }

        [Fact]
        public void SetFullRecovery_SetsThePrimaryAndItsDocumentDatabases_AndLeavesOthers()
        {
            // The three document databases start with three different models, one already FULL.
            // Other starts SIMPLE and must stay so.
            using (var sql = new SqlStandIn("[sys.databases] name|recovery_model_desc", "FM|SIMPLE", "FM.Documents.1|SIMPLE", "FM.Documents.2|FULL", "FM.Documents.3|BULK_LOGGED", "Other|SIMPLE"))
            {
                var log = new RecordingLogger();
                Assert.True(new SetSqlServerFullRecoveryExtension.SetSqlServerFullRecoveryExtension().Run(log, sql.ConnectionString));
                foreach (var database in new[] { "FM", "FM.Documents.1", "FM.Documents.2", "FM.Documents.3" })
                {
                    Assert.Equal("FULL", sql.Value("sys.databases", database, "recovery_model_desc"));
                    // Each of the four databases gets its own success line, including
                    // FM.Documents.2, which was already FULL.
                    Assert.Contains(string.Format("SQL Server database [{0}] successfully configured", database), log.Text);
                }
                Assert.Equal("SIMPLE", sql.Value("sys.databases", "Other", "recovery_model_desc"));
            }
        }
    }
}
