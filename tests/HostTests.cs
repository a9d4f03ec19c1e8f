using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VALMEBEX.Update.Extensions;
using Xunit;

namespace VALMEBEX.Update.Tests
{
    public class HostTests
    {
        [Fact]
        public void CatalogOverTheBuiltExtensions_YieldsSixExportsWithTheirNameAndRunOnce()
        {
            // The catalog loads every assembly in the test output folder, so all six extension
            // assemblies must be built there.
            using (var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory)))
            {
                var expected = new Dictionary<string, bool>
                {
                    { "Konfigurere SQL Server", false },
                    { "BP CA Sertifikat i FEST", true },
                    { "Replace expired Buypass Root Certificate", true },
                    { "Sertifikat i Reseptformidleren 2017-2020", true },
                    { ".Net Transaction Timeout", true },
                    { "Set the FM database to FULL RECOVERY", false },
                };
                Assert.Equal(expected, container.GetExportedValues<IUpdateExtension>().ToDictionary(extension => extension.Name, extension => extension.RunOnce));
            }
        }

        [Fact]
        public void HostExample_RunsEachExtensionInTheFolder_AndGoesOnAfterOneThrows()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var output = new StringWriter();
            var console = Console.Out;
            try
            {
                // Only these two are copied, so the host runs exactly two extensions on each call.
                foreach (var assembly in new[] { "ConfigureSqlServerExtension.dll", "SetSqlServerFullRecoveryExtension.dll" })
                {
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), Path.Combine(folder, assembly));
                }
                // The host writes its report to the console; the previous writer is restored in
                // finally.
                Console.SetOut(output);
                using (var sql = new SqlStandIn("[sys.configurations] name|value|value_in_use", "xp_cmdshell|0|0", "show advanced options|0|0", "[sys.databases] name|recovery_model_desc", "FM|SIMPLE"))
                {
                    HostExample.Program.Main(new[] { sql.ConnectionString, folder });
                }
                // Against an unreachable port both extensions fail, yet the host goes on after the
                // first throws: two "failed" lines beside the two "result: True" of the first
                // call.
                HostExample.Program.Main(new[] { SqlStandIn.Unreachable(), folder });
            }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(folder, true);
            }
            var text = output.ToString();
            Assert.Contains("Konfigurere SQL Server (RunOnce: False)", text);
            Assert.Contains("Set the FM database to FULL RECOVERY (RunOnce: False)", text);
            Assert.Contains("  end: SQL Server successfully configured", text);
            Assert.Equal(2, Regex.Matches(text, "  result: True").Count);
            Assert.Equal(2, Regex.Matches(text, "  failed: ").Count);
        }
    }
}
