/*
 * Exported through MEF as an update extension, this turns on SQL Server's xp_cmdshell option for
 * the server reached by a given connection string. Run stores the logger and connection string in
 * fields, then calls EnsureCmdShellAccess, which reads them.
 */
using System;
using System.Data.SqlClient;
using System.ComponentModel.Composition;
using VALMEBEX.Update.Extensions;

namespace ConfigureSqlServerExtension
{
    [Export(typeof(IUpdateExtension))]
    public class ConfigureSqlServerExtension : IConfigureSqlServerExtension
    {
        private IExtensionsLogger log;

        private String connectionString;

        public String Name
        {
            get { return "Konfigurere SQL Server"; }
        }

        public Boolean RunOnce
        {
            get { return false; }
        }

        public bool Run(IExtensionsLogger log, String connectionString)
        {
            this.log = log;

            this.connectionString = connectionString;

            return this.EnsureCmdShellAccess();
        }

        private Boolean EnsureCmdShellAccess()
        {
            this.log.LogStart(null);

            bool success = true;

            using (SqlConnection sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();

                // The batch does nothing when xp_cmdshell is already 1. Otherwise it shows
                // advanced options, because xp_cmdshell is one and sp_configure cannot change it
                // while they are hidden. Each sp_configure is followed by RECONFIGURE so the
                // change applies, and advanced options are hidden again at the end.
                SqlCommand command = new SqlCommand(
                                        @"IF((SELECT CONVERT(INT, ISNULL(value, value_in_use)) AS config_value FROM sys.configurations WHERE name = N'xp_cmdshell') <> 1)
                                         BEGIN
	                                        EXEC master.dbo.sp_configure 'show advanced options', 1
	                                        RECONFIGURE
	                                        EXEC master.dbo.sp_configure 'xp_cmdshell', 1
	                                        RECONFIGURE
	                                        EXEC master.dbo.sp_configure 'show advanced options', 0
	                                        RECONFIGURE
                                         END",
                                         sqlConnection);

                // Only errors from running the batch are caught and logged as a false result; an
                // exception from Open above reaches the caller.
                try
                {
                    command.ExecuteNonQuery();
                    this.log.LogEnd("SQL Server successfully configured");
                }
                catch (Exception exception)
                {
                    this.log.LogEnd("Failed to configure SQL Server:\n" + exception.Message);
                    success = false;
                }

                return success;
            }
        }
    }
}
