/*
 * Installs two CA certificate files that ship beside the assembly into the local machine's trusted
 * root store, then runs a command-line tool to grant the Network Service account access to the
 * newly added certificate. Run keeps the host's logger in a field and hands off to
 * InstallCertificates. InstallCertificates walks the steps in order, recording the first failure
 * in a CertificateResultType value that gates each later step. Only a final Success makes Run
 * return true.
 */
namespace FestCertificatesExtension
{
    using VALMEBEX.Update.Extensions;
    using System;
    using System.ComponentModel.Composition;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.IO;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Diagnostics;

    /// <summary>
    /// MEF export under IUpdateExtension, which is how the host discovers this class.
    /// </summary>
    [Export(typeof(IUpdateExtension))]
    public class FestCertificatesExtension : IFestCertificatesExtension
    {
        public string Name
        {
            get { return "BP CA Sertifikat i FEST"; }
        }

        public bool RunOnce 
        { 
            get { return true; } 
        }

        private IExtensionsLogger log;

        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            return this.InstallCertificates();
        }

        private bool InstallCertificates()
        {
            var certificateResult = CertificateResultType.Success;

            // On the normal paths, the LogEnd call at the end of this method closes this start
            // entry.
            log.LogStart(null);

            // Writing to the LocalMachine Root store needs administrative rights; when Open
            // throws, NoAccess skips every later step.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception ex)
            {
                log.LogProgress("The user does not have access to the Certificates Store. Exception:\n" + ex);
                certificateResult = CertificateResultType.NoAccess;
            }

            string subject = null;
            if (certificateResult != CertificateResultType.NoAccess)
            {
                var certNames = new List<string>() { "BPClass2RootCA.cer", "BPClass2CA2.cer" };

                try
                {
                    // ForEach stops at the first exception, so a failure on the first file leaves
                    // the second untried, while the finally block still closes the store.
                    certNames.ForEach((string certName) => 
                    {
                        // Each file is read from the assembly's directory with an empty password,
                        // and the key flags persist any key in the machine key set.
                        X509Certificate2 cert = new X509Certificate2(Path.Combine(GetDirectoryInfo().FullName, certName), string.Empty, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                        // Matching by thumbprint skips certificates already in the store, so a
                        // rerun adds nothing and leaves subject null.
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0)
                        {
                            store.Add(cert);
                            log.LogProgress(string.Format("{0} installed.", cert.SubjectName.Name));

                            subject = cert.Subject;
                        }
                    });
                }
                catch (CryptographicException ex)
                {
                    // Any CryptographicException, whether from loading a file or from adding it to
                    // the store, is recorded as InvalidPassword.
                    certificateResult = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", ex.Message));
                }
                finally
                {
                    store.Close();
                }
            }

            // The helper runs only when every step succeeded and at least one certificate was
            // newly added; subject is that of the last one added, so with both new
            // only the second is passed.
            if (certificateResult == CertificateResultType.Success && !string.IsNullOrWhiteSpace(subject)) 
            {
                try
                {
                    this.GiveNetworkServiceUserAccess(subject);
                    log.LogProgress("Access to the new Certificates added to the Network Service user.");
                }
                catch (Exception)
                {
                    certificateResult = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificates for the Network Service user.");
                }
            }            
            
            var result = certificateResult == CertificateResultType.Success;
            log.LogEnd(result ? "Buypass Root and CA Certificate installed." : "Buypass Root and CA Certificate failed to install correctly.");

            return result;
        }

        private void GiveNetworkServiceUserAccess(string subject)
        {
            // Translating the well-known SID gives a DOMAIN\name account such as NT
            // AUTHORITY\NETWORK SERVICE, and element 1 of the split keeps just NETWORK SERVICE.
            string networkServiceName = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount)).Value.Split(new char[] { '\\' })[1];
            DirectoryInfo directoryInfo = GetDirectoryInfo();
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                Arguments = string.Format("-g -c LOCAL_MACHINE\\Root -s \"{0}\" -a \"{1}\"", subject.Replace("\"", "\\\""), networkServiceName.Replace("\"", "\\\"")),
                CreateNoWindow = true,
                FileName = Path.Combine(directoryInfo.FullName, "winhttpcertcfg.exe"),
                UseShellExecute = true
            };

            var process = new Process { StartInfo = processStartInfo };
            process.Start();
            // Waiting means the caller logs success only after the tool has ended; its exit code
            // is not read, so only an exception, such as a missing executable, reaches the
            // caller's catch.
            process.WaitForExit();
            process.Close();
        }

        private static DirectoryInfo GetDirectoryInfo()
        {
            // Both certificate files and winhttpcertcfg.exe are looked up in this directory.
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Only Success maps to a true result; the other values record which step stopped the run.
        /// </summary>
        private enum CertificateResultType
        {
            Success,
            InvalidPassword,
            NoAccess,
            PermissionFailed
        }
    }
}
