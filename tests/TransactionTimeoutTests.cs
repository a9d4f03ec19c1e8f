/*
 * Runs the .NET transaction timeout extension against the real machine configuration and against
 * the helper utility beside the test binaries. Each test restores what it changes in a finally
 * block. One test expects maxTimeout to be 00:30:00 on the single machineSettings element. The
 * other test hides the utility and expects false and a logged path.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SetDotNetTransactionTimeoutExtension;
using Xunit;

namespace VALMEBEX.Update.Tests
{
    public class TransactionTimeoutTests
    {
        private const string Utility = "FM.Appserver.SetDotNetTransactionTimeout.exe";

        [Fact]
        public void SetDotNetTransactionTimeout_SavesMaxTimeoutOf30MinutesInMachineConfiguration()
        {
            var machineConfiguration = ConfigurationManager.OpenMachineConfiguration().FilePath;
            // The raw bytes are kept so the finally block writes the file back exactly, even if
            // Run or an assertion throws.
            var original = File.ReadAllBytes(machineConfiguration);
            try
            {
                var log = new RecordingLogger();
                Assert.True(new SetDotNetTransactionTimeout().Run(log, null));
                Assert.Contains("Transaction timeout set to 30 minutes.", log.Text);
                var settings = XDocument.Load(machineConfiguration).Descendants("machineSettings").Single();
                // Single fails the test if the machine configuration holds no machineSettings
                // element or more than one.
                Assert.Equal("00:30:00", (string)settings.Attribute("maxTimeout"));
            }
            finally
            {
                File.WriteAllBytes(machineConfiguration, original);
            }
        }

        [Fact]
        public void SetDotNetTransactionTimeout_WithoutTheUtility_LogsThePathAndGivesFalse()
        {
            var utility = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Utility);
            // Renaming rather than deleting lets the finally block put the utility back. The path
            // is built from the base directory, which is the path the expected log message names.
            File.Move(utility, utility + ".away");
            try
            {
                var log = new RecordingLogger();
                Assert.False(new SetDotNetTransactionTimeout().Run(log, null));
                Assert.Contains(string.Format("The path to the {0}, utility given as : {1} is not correct", Utility, utility), log.Text);
            }
            finally
            {
                File.Move(utility + ".away", utility);
            }
        }
    }
}
