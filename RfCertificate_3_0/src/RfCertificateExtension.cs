/*
 * Installs a certificate file that ships beside this assembly into the local machine's personal
 * store, records its thumbprint, CN and SERIALNUMBER in three SystemConfiguration rows, and then
 * grants the Network Service account access to it through an external tool. Run is the entry
 * point: it stores the logger and a static connection string, which the three update methods read,
 * so they need Run to have set it first. Each step records its outcome in a result value, and a
 * failed step stops the steps that need a Success result.
 */
using System.ComponentModel.Composition;
using System.Security.Cryptography.X509Certificates;
using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using VALMEBEX.Update.Extensions;
using System.Data.SqlClient;

namespace RfCertificate_3_0
{
    /// <summary>
    /// Exported through MEF as IUpdateExtension so that a composition container can discover it
    /// among other update extensions; RunOnce is true.
    /// </summary>
    [Export(typeof(IUpdateExtension))]
    public class RfCertificateExtension : IRfCertificateExtension
    {
        /// <summary>
        /// Used to map the CertificateResultType to a bool;
        /// </summary>
        private enum CertificateResultType
        {
            /// <summary>
            /// Success is the only value that makes InstallCertificate return true; each of the
            /// others names the step that failed.
            /// </summary>
            Success,
            InvalidPassword,
            NoAccess,
            PermissionFailed,
            FailedToUpdateFm
        }

        private IExtensionsLogger log;
        /// <summary>
        /// Static, so it is shared by every instance and outlives the call to Run that set it.
        /// </summary>
        private static string connectionString;

        public string Name
        {
            get
            {
                return "Sertifikat i Reseptformidleren 2017-2020";
            }
        }
        public bool RunOnce { get { return true; } }

        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            RfCertificateExtension.connectionString = connectionString;
            return InstallCertificate();
        }

        /// <summary>
        /// Steps run in a fixed order: open the store, add the certificate, write the three
        /// database values, then grant access. A step's failure is logged and stored in result
        /// rather than thrown.
        /// </summary>
        private bool InstallCertificate()
        {
            var result = CertificateResultType.Success;
            log.LogStart(null);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception)
            {
                result = CertificateResultType.NoAccess;
                log.LogProgress("The user does not access to the Certificates Store.");
            }
            string subject = null;
            // If the store could not be opened, both the install and the database updates are
            // skipped.
            if (result != CertificateResultType.NoAccess)
            {
                try
                {
                    // The file is read from the directory of the executing assembly with an empty
                    // password; MachineKeySet and PersistKeySet keep any key in the machine key
                    // store once the certificate is added.
                    var certificate = new X509Certificate2(Path.Combine(GetDirectoryInfo().FullName, "RF_sert_2017_2020_krypt_Prod.cer"), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    store.Add(certificate);
                    log.LogProgress("RF Certificate installed.");
                    subject = certificate.FriendlyName;
                    var thumbprint = certificate.Thumbprint;
                    var identity = Parse(certificate.Subject, "CN");
                    var id = Parse(certificate.Subject, "SERIALNUMBER");
                    // The three updates run one after another, so a failed thumbprint update does
                    // not stop the other two; any failure leaves the result at FailedToUpdateFm.
                    if (!ReplaceRfCertificateThumbprint(thumbprint))
                    {
                        result = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set it on the FM database.");
                    }
                    if (!SetRfDnsIdentity(identity))
                    {
                        result = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set its DNS identity on the FM database.");
                    }
                    if (!SetRfId(id))
                    {
                        result = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set its ID on the FM database.");
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    result = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", ex.Message));
                }
                finally
                {
                    store.Close();
                }
            }
            // Runs only when every earlier step succeeded; an empty FriendlyName skips this step
            // and still counts as success.
            if(result == CertificateResultType.Success && !string.IsNullOrWhiteSpace(subject))
                try
                {
                    GiveNetworkServiceUserAccess(subject);
                    log.LogProgress("Access to the new Certificate added to the Network Service user.");
                }
                catch (Exception)
                {
                    result = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificate for the Network Service user.");
                }
            var success = result == CertificateResultType.Success;
            log.LogEnd(success ? "RF Certificate installed." : "RF Certificate failed to install correctly.");
            return success;
        }
        public bool ReplaceRfCertificateThumbprint(string thumbprint)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                // Returns true only if exactly one row matched the key, so a missing
                // 'RF.Certificate' row gives false rather than inserting one.
                var command = new SqlCommand("update SystemConfiguration set Value = @value where Id = 'RF.Certificate'", connection);
                // A null value is written as a database NULL.
                command.Parameters.AddWithValue("@value", (object)thumbprint ?? DBNull.Value);
                return command.ExecuteNonQuery() == 1;
            }
        }
        public bool SetRfDnsIdentity(string identity)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var command = new SqlCommand("update SystemConfiguration set Value = @value where Id = 'RF.DnsIdentity'", connection);
                command.Parameters.AddWithValue("@value", (object)identity ?? DBNull.Value);
                return command.ExecuteNonQuery() == 1;
            }
        }

        public bool SetRfId(string id)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var command = new SqlCommand("update SystemConfiguration set Value = @value where Id = 'RF.Id'", connection);
                command.Parameters.AddWithValue("@value", (object)id ?? DBNull.Value);
                return command.ExecuteNonQuery() == 1;
            }
        }

        private static string ConnectionString { get { return RfCertificateExtension.connectionString; } }
        
        private void GiveNetworkServiceUserAccess(string subject)
        {
            // The well-known Network Service SID is translated to its account name and split on
            // the backslash, so "NT AUTHORITY\NETWORK SERVICE" gives "NETWORK SERVICE", the name
            // passed with -a.
            var account = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value.Split(new[] { '\\' })[1];
            var directoryInfo = GetDirectoryInfo();
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                Arguments = string.Format(@"-g -c LOCAL_MACHINE\MY -s ""{0}"" -a ""{1}""", subject, account),
                CreateNoWindow = true,
                FileName = Path.Combine(directoryInfo.FullName, "winhttpcertcfg.exe"),
                UseShellExecute = true
            };
            var process = new System.Diagnostics.Process() { StartInfo = startInfo };
            // WaitForExit blocks until the tool finishes; its exit code is not read, so only an
            // exception from starting the process counts as a failure.
            process.Start();
            process.WaitForExit();
            process.Close();
        }

        /// <summary>
        /// Will return the value in the subject string, 
        /// if the subject contains "cn=Tzatziki,dn=Example".
        /// If asked for "cn", "Tzatziki" will be returned.
        /// Useful when parsing the subject of a certificate.
        /// </summary>
        /// <param name="subject">The string to parse for an value.</param>
        /// <param name="delimiter">The name of the value whose content should be returned.</param>
        /// <returns>The value or null is delimiter name is not found at all or has no content.</returns>
        public static string Parse(string subject, string delimiter)
        {
            // The delimiter must not be null, because EndsWith is called on it.
            if (subject == null) return null;
            if (!delimiter.EndsWith("=")) delimiter += "=";
            if (!subject.Contains(delimiter)) return null;
            int startIndex = subject.IndexOf(delimiter) + delimiter.Length;
            // IndexOf gives -1 when no comma follows, which makes length negative and takes the
            // rest of the string. For example, with "CN=Foo, SERIALNUMBER=123", CN gives
            // startIndex 3 and comma 6, so "Foo", while SERIALNUMBER has no comma after it, so
            // "123". With "CN=,x" the length is 0, which gives null.
            int length = subject.IndexOf(',', startIndex) - startIndex;
            if (length == 0) return null;
            return length > 0 ? subject.Substring(startIndex, length) : subject.Substring(startIndex);
        }

        /// <summary>
        /// The parent of the assembly file's location is where both the certificate and
        /// winhttpcertcfg.exe are looked up.
        /// </summary>
        private static DirectoryInfo GetDirectoryInfo()
        {
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }
    }
}
