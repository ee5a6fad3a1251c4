/*
 * Checks that CertificateGenerator.GenerateCertificate adds a self-signed certificate to the
 * LocalMachine MY store and returns the thumbprint by which LocalMachineStore.Find locates it. The
 * same arguments are passed twice so that the test can also require distinct thumbprints and
 * serial numbers. Both certificates are removed in the finally block, even when an assertion
 * fails.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ec2GenerateCertificate;
using Xunit;

namespace Tests
{
    public class CertificateGeneratorTests
    {
        [Fact]
        public void GenerateCertificate_PutsSelfSignedServerAndClientCertificateInTheStore()
        {
            string subject = "CN=generator-test";
            DateTime start = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            DateTime expire = start.AddYears(2);

            string first = CertificateGenerator.GenerateCertificate(subject, start, expire, "MY");
            string second = CertificateGenerator.GenerateCertificate(subject, start, expire, "MY");
            try
            {
                X509Certificate2 cert = LocalMachineStore.Find("MY", first);
                Assert.NotNull(cert);
                Assert.Equal(subject, cert.Subject);
                Assert.Equal(cert.Subject, cert.Issuer);
                Assert.Equal(2048, cert.PublicKey.Key.KeySize);
                // X509Certificate2 reports NotBefore and NotAfter in local time, so they are
                // converted before being compared with the whole-second UTC dates passed in.
                Assert.Equal(start, cert.NotBefore.ToUniversalTime());
                Assert.Equal(expire, cert.NotAfter.ToUniversalTime());
                Assert.False(cert.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
                string[] purposes = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single()
                    .EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToArray();
                // The order does not matter here, but the extended key usages must be exactly
                // server authentication (ending 3.1) and client authentication (ending 3.2).
                Assert.Equal(new[] { "1.3.6.1.5.5.7.3.1", "1.3.6.1.5.5.7.3.2" }, purposes.OrderBy(p => p));

                Assert.NotEqual(first, second);
                Assert.NotEqual(cert.SerialNumber, LocalMachineStore.Find("MY", second).SerialNumber);
            }
            finally
            {
                LocalMachineStore.Remove("MY", first, second);
            }
        }
    }
}
