// Stand-in for FM.Appserver.SetDotNetTransactionTimeout.exe, the utility that raises the .NET
// transaction timeout to 30 minutes. It does that work on the runtime it runs under: it sets
// system.transactions/machineSettings maxTimeout in the machine configuration and saves it.
using System;
using System.Configuration;
using System.Linq;
using System.Transactions.Configuration;

namespace FM.Appserver.SetDotNetTransactionTimeout
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Any(argument => argument != "-nowait"))
            {
                Console.Error.WriteLine("usage: FM.Appserver.SetDotNetTransactionTimeout.exe [-nowait]");
                return 1;
            }
            var configuration = ConfigurationManager.OpenMachineConfiguration();
            var section = (MachineSettingsSection)configuration.GetSection("system.transactions/machineSettings");
            section.MaxTimeout = TimeSpan.FromMinutes(30);
            configuration.Save();
            Console.WriteLine("Configuration file saved: {0}", configuration.FilePath);
            return 0;
        }
    }
}
