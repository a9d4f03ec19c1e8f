using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using VALMEBEX.Update.Extensions;

namespace ReplaceBuypassRootCertificateExtension
{
    /// <summary>
    /// Exported through MEF so the update host can discover and run this extension.
    /// </summary>
    [Export(typeof(IUpdateExtension))]
    public class ReplaceBuypassRootCertificateExtension : IReplaceBuypassRootCertificateExtension
    {
        private IExtensionsLogger log;

        /// <summary>
        /// The name of the extension.
        /// This will be displayed on the update page as progress is made.
        /// </summary>
        public string Name
        {
            get { return "Replace expired Buypass Root Certificate"; }
        }

        /// <summary>
        /// This extension should only be executed once.
        /// </summary>
        public bool RunOnce
        {
            get { return true; }
        }
        
        /// <summary>
        /// The main part of the extension. 
        /// This is where you should put the logic to actually perform the update.
        /// </summary>
        /// <param name="log">A logger you use for logging all sorts of stuff from the update</param>
        /// <param name="connectionString">The connection to the current database</param>
        /// <returns>True if the extension ran successfully, false otherwise</returns>
        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            return this.InstallCertificate();
        }

        private enum CertificateResultType
        {
            Success,
            InvalidPassword,
            NoAccess,
            PermissionFailed
        }

        private bool InstallCertificate()
        {
            var status = CertificateResultType.Success;
            log.LogStart(null);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception e)
            {
                log.LogProgress("The user does not have access to the Certificates Store. Exception:\n" + e);
                status = CertificateResultType.NoAccess;
            }

            string subject = null;  
            // When the store cannot be opened, nothing is loaded or changed and the run ends as
            // failed.
            if (status != CertificateResultType.NoAccess)
            {
                try
                {
                    // Create new X509Certificate2 class with our public certificate file
                    var certificate = new X509Certificate2(Path.Combine(GetDirectoryInfo().FullName, "bpcl3-ext.cer"), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    // Search our certificate store for any existing certificate with the same thumbprint as our new certificate
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                    {
                        // Add it if none was found
                        store.Add(certificate);
                        log.LogProgress("Buypass Root Certificate installed.");

                        // The subject is captured only when the certificate was newly added.
                        // Without it the access grant below is skipped on a rerun where the
                        // certificate already exists.
                        subject = certificate.Subject;
                    }

                    // Removal runs even when the new certificate was already present, so a rerun
                    // can still take out the old root. The old certificate is removed only when
                    // exactly one match is found; with no match or several, nothing is removed and
                    // the status is unchanged.
                    var certificatesToRemove = store.Certificates.Find(X509FindType.FindByThumbprint, "61573a11df0ed87ed5926522ead056d744b32371", false);
                    if (certificatesToRemove.Count == 1)
                    {
                        store.Remove(certificatesToRemove[0]);
                    }
                }
                catch (CryptographicException cryptEx)
                {
                    // Any CryptographicException, whether from loading the file or from changing
                    // the store, is reported under this status.
                    status = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", cryptEx.Message));
                }
                finally
                {
                    store.Close();
                }
            }

            // The access grant needs both an open store and a newly added certificate. A failure
            // here marks the whole run as failed even though the store changes were already made.
            if ((status == CertificateResultType.Success) && !string.IsNullOrWhiteSpace(subject))
            {
                // Give the Network Service user the correct permissions to the cert files
                try
                {
                    GiveNetworkServiceUserAccess(subject);
                    log.LogProgress("Access to the new Certificate added to the Network Service user.");
                }
                catch (Exception)
                {
                    status = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificate for the Network Service user.");
                }
            }

            var wasSuccess = status == CertificateResultType.Success;
            log.LogEnd(wasSuccess ? "Buypass Root  Certificate installed." : "Buypass Root  Certificate failed to install correctly.");
            return wasSuccess;
        }

        private void GiveNetworkServiceUserAccess(string subject)
        {
            var networkServiceAccount = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount)).Value;
            // The translated account has the form "DOMAIN\name". Only the part after the backslash
            // is passed to the tool, for example "NETWORK SERVICE".
            string accountName = networkServiceAccount.Split(new[] { '\\' })[1];

            // Quotes inside the subject are escaped so it stays one quoted argument on the command
            // line.
            var escapedSubject = subject.Replace("\"", "\\\"");

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                Arguments = $"-g -c LOCAL_MACHINE\\Root -s \"{escapedSubject}\" -a \"{accountName}\"",
                CreateNoWindow = true,
                FileName = Path.Combine(GetDirectoryInfo().FullName, "winhttpcertcfg.exe"),
                UseShellExecute = false,
                RedirectStandardError = true
            };

            var process = new Process
            {
                StartInfo = processStartInfo
            };

            process.Start();
            // Standard error is read to its end before waiting for exit, so a full pipe cannot
            // block the child while this process waits on it.
            var stdErr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            process.Close();
            // The tool's exit code is not checked. Any error text is only logged, so this method
            // throws only when the process cannot start or the account lookup fails.
            if (!string.IsNullOrEmpty(stdErr))
            {
                log.LogProgress("Error when setting certificate access:" + stdErr);
            }
        }

        /// <summary>
        /// The certificate file and the tool are both looked up in the directory that holds this
        /// assembly.
        /// </summary>
        private static DirectoryInfo GetDirectoryInfo()
        {
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }

    }
}
