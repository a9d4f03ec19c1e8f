using System.Security.Cryptography.X509Certificates;
using RfCertificate_3_0;
using Xunit;

namespace VALMEBEX.Update.Tests
{
    /// <summary>
    /// Each test removes what it added from the local machine stores in finally, so a failed
    /// assertion leaves no certificate behind for the next test.
    /// </summary>
    public class CertificateExtensionTests
    {
        [Fact]
        public void FestCertificates_AddsBothToRoot_AndARerunAddsNothing()
        {
            // Thumbprints are read from the .cer files beside the test assembly, so the assertions
            // follow whichever certificates the build copies there.
            string root = Certificates.Thumbprint("BPClass2RootCA.cer"), intermediate = Certificates.Thumbprint("BPClass2CA2.cer");
            try
            {
                var log = new RecordingLogger();
                Assert.True(new FestCertificatesExtension.FestCertificatesExtension().Run(log, null));
                Assert.True(Certificates.InStore(StoreName.Root, root));
                Assert.True(Certificates.InStore(StoreName.Root, intermediate));
                Assert.Contains("Access to the new Certificates added to the Network Service user.", log.Text);

                // A second run on a machine that already holds both certificates must still return
                // true, but log neither an installation nor an access grant.
                var rerun = new RecordingLogger();
                Assert.True(new FestCertificatesExtension.FestCertificatesExtension().Run(rerun, null));
                // Text joins messages with "\n", so this only matches a message ending in
                // "installed." that another message follows.
                Assert.DoesNotContain("installed.\n", rerun.Text);
                Assert.DoesNotContain("Access", rerun.Text);
            }
            finally
            {
                Certificates.Remove(StoreName.Root, root, intermediate);
            }
        }

        [Fact]
        public void ReplaceBuypassRoot_AddsTheNewRoot_AndGrantsAccessWithoutError()
        {
            var thumbprint = Certificates.Thumbprint("bpcl3-ext.cer");
            try
            {
                var log = new RecordingLogger();
                Assert.True(new ReplaceBuypassRootCertificateExtension.ReplaceBuypassRootCertificateExtension().Run(log, null));
                Assert.True(Certificates.InStore(StoreName.Root, thumbprint));
                Assert.DoesNotContain("Error when setting certificate access", log.Text);
                Assert.Contains("Access to the new Certificate added to the Network Service user.", log.Text);
            }
            finally
            {
                Certificates.Remove(StoreName.Root, thumbprint);
            }
        }

        [Fact]
        public void RfCertificate_AddsToMyAndWritesItsRows_AndFailsWhenARowIsMissing()
        {
            var thumbprint = Certificates.Thumbprint("RF_sert_2017_2020_krypt_Prod.cer");
            try
            {
                // Each row starts as NULL, so every value asserted below was written by the run.
                using (var sql = new SqlStandIn("[SystemConfiguration] Id|Value", "RF.Certificate|NULL", "RF.DnsIdentity|NULL", "RF.Id|NULL"))
                {
                    Assert.True(new RfCertificateExtension().Run(new RecordingLogger(), sql.ConnectionString));
                    Assert.True(Certificates.InStore(StoreName.My, thumbprint));
                    Assert.Equal(thumbprint, sql.Value("SystemConfiguration", "RF.Certificate", "Value"));
                    Assert.Equal("rf.stand-in.example", sql.Value("SystemConfiguration", "RF.DnsIdentity", "Value"));
                    Assert.Equal("974760673", sql.Value("SystemConfiguration", "RF.Id", "Value"));
                }
                // Without the RF.DnsIdentity row the run gives false, yet RF.Id is still written:
                // a missing row does not stop the others.
                using (var sql = new SqlStandIn("[SystemConfiguration] Id|Value", "RF.Certificate|NULL", "RF.Id|NULL"))
                {
                    var log = new RecordingLogger();
                    Assert.False(new RfCertificateExtension().Run(log, sql.ConnectionString));
                    Assert.Contains("it was not possible to set its DNS identity on the FM database.", log.Text);
                    Assert.Equal("974760673", sql.Value("SystemConfiguration", "RF.Id", "Value"));
                }
            }
            finally
            {
                Certificates.Remove(StoreName.My, thumbprint);
            }
        }

        [Theory]
        [InlineData("CN=rf, SERIALNUMBER=974760673, O=Stand-in", "SERIALNUMBER", "974760673")]
        [InlineData("SERIALNUMBER=974760673, CN=rf", "CN", "rf")]
        [InlineData("CN=rf, O=Stand-in", "SERIALNUMBER", null)]
        [InlineData("CN=rf, O=Stand-in", "CN=", "rf")]
        [InlineData(null, "CN", null)]
        public void Parse_GivesTheValueOfTheKey(string subject, string key, string expected)
        {
            Assert.Equal(expected, RfCertificateExtension.Parse(subject, key));
        }
    }
}
