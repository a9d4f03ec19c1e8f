/*
 * The first argument is the connection string handed to every extension; the optional second names
 * the folder whose assemblies the DirectoryCatalog loads. Extensions run one after another, each
 * with a new ConsoleLogger, and an exception from one is printed by its message without stopping
 * the rest.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using VALMEBEX.Update.Extensions;

namespace VALMEBEX.Update.HostExample
{
    /// <summary>
    /// Does the update tool's part and no more: finds every IUpdateExtension in a folder through
    /// MEF and runs each with a logger that prints to the console.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono VALMEBEX.Update.HostExample.exe \"<connection string>\" [folder]");
                return 2;
            }
            // Without a second argument, the folder that holds this executable is searched.
            var folder = args.Length > 1 ? args[1] : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (var container = new CompositionContainer(new DirectoryCatalog(folder)))
            {
                foreach (var extension in container.GetExportedValues<IUpdateExtension>())
                {
                    // RunOnce is only displayed here; every extension runs on each start
                    // regardless of its value.
                    Console.WriteLine("{0} (RunOnce: {1})", extension.Name, extension.RunOnce);
                    try
                    {
                        Console.WriteLine("  result: {0}", extension.Run(new ConsoleLogger(), args[0]));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("  failed: {0}", exception.Message);
                    }
                }
            }
            // Exits with 0 even when extensions return false or throw; only missing arguments give
            // 2.
            return 0;
        }

        private class ConsoleLogger : IExtensionsLogger
        {
            public void LogStart(string message)
            {
                Console.WriteLine("  start: {0}", message);
            }

            public void LogProgress(string message)
            {
                Console.WriteLine("  progress: {0}", message);
            }

            public void LogEnd(string message)
            {
                Console.WriteLine("  end: {0}", message);
            }
        }
    }
}
