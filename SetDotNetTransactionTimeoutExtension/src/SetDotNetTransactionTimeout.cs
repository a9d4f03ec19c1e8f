/*
 * Registers an update extension that, when run, launches an external utility with the "-nowait"
 * argument and reports success only when the utility's standard output contains "Configuration
 * file saved:". Run stores the host's logger in a field before calling the private helper, which
 * depends on that field for its start and end log entries.
 */
namespace SetDotNetTransactionTimeoutExtension
{    
    using System.IO;
    using System.Reflection;
    using VALMEBEX.Update.Extensions;
    using System.ComponentModel.Composition;
    using System.Diagnostics;

    /// <summary>
    /// MEF export so a host importing IUpdateExtension can discover this class.
    /// </summary>
    [Export(typeof(IUpdateExtension))]       
    public class SetDotNetTransactionTimeout : ISetDotNetTransactionTimeout
    {
        const string ExeFileName = @"FM.Appserver.SetDotNetTransactionTimeout.exe";
        /// <summary>
        /// Assigned in Run and used by SetTimeoutTo30Minutes, so that helper needs Run to have set
        /// it first.
        /// </summary>
        IExtensionsLogger log = null;

        public string Name
        {
            get { return ".Net Transaction Timeout"; }
        }

        public bool RunOnce
        {
            get { return true; }
        }

        public bool Run(IExtensionsLogger log, string connectionString)
        {            
            this.log = log;

            return this.SetTimeoutTo30Minutes();
        }

        private bool SetTimeoutTo30Minutes()
        {
            this.log.LogStart(null);
            bool success = false;
            
            //**** Use the utility from the working folder if present, otherwise from the extension's folder :
            string fileFullPath = File.Exists(ExeFileName) ? Path.GetFullPath(ExeFileName) : Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, ExeFileName);
                        
            //**** Set the transactions timeout to 30 minutes :
            string arguments = "-nowait"; // Default Arguments

            // The fallback path beside the executing assembly may not exist either, which leads to
            // the else branch.
            if (File.Exists(fileFullPath))
            {
                //**** Set up the environment :
                ProcessStartInfo exeConfigurationRun = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    FileName = fileFullPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true                    
                };

                //**** Run the EXE : 

                Process exe = new Process()
                {
                    StartInfo = exeConfigurationRun
                };

                exe.Start();
                // Reading the redirected output to the end before WaitForExit keeps the child from
                // blocking on a full output buffer.
                string exeOutput = exe.StandardOutput.ReadToEnd();
                exe.WaitForExit();
                exe.Close();

                // The exit code is not read, so success depends only on this marker text appearing
                // in the output.
                success = exeOutput.Contains("Configuration file saved:");
                
                this.log.LogEnd(success ? "Transaction timeout set to 30 minutes." : ("Failed to change transaction timeout\n" + exeOutput));

            }
            else
            {
                // The run still logs its end here, and the method returns false.
                this.log.LogEnd(string.Format("The path to the {0}, utility given as : {1} is not correct", ExeFileName, fileFullPath));
            }
                                 
            return success;            
        }
    }
}
