using System.Management;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tests
{
    public class ConfigureRdpTests
    {
        private const string RdpListener = "Win32_TSGeneralSetting.TerminalName='RDP-Tcp'";

        [Fact]
        public void Execute_SetsCertificateForInstanceIdOnRdpListener()
        {
            SetRdpListener("", 2u);

            string output = PluginRun.Run(typeof(Ec2ConfigureRDP.Service), "instance-id", "i-0123abcd");

            string thumbprint = (string)RdpListenerValue("SSLCertificateSHA1Hash");
            try
            {
                // The thumbprint written to the listener must be lower-case hex.
                Assert.Equal(thumbprint.ToLowerInvariant(), thumbprint);
                X509Certificate2 cert = LocalMachineStore.Find("MY", thumbprint);
                Assert.Equal("i-0123abcd", cert.GetNameInfo(X509NameType.SimpleName, false));
                Assert.Equal(1u, RdpListenerValue("SecurityLayer"));
                Assert.Contains("RDP certificate subject: O=Amazon.com, OU=EC2, CN=i-0123abcd", output);
                Assert.Contains("RDP certificate thumbprint: " + thumbprint, output);
            }
            finally
            {
                LocalMachineStore.Remove("MY", thumbprint);
            }
        }

        [Fact]
        public void Execute_InvalidInstanceId_StillMakesCertificateWithEmptyCommonName()
        {
            SetRdpListener("", 2u);

            string output = PluginRun.Run(typeof(Ec2ConfigureRDP.Service), "instance-id", "bogus");

            string thumbprint = (string)RdpListenerValue("SSLCertificateSHA1Hash");
            try
            {
                Assert.Contains("Invalid instanceId found in instance meta-data", output);
                X509Certificate2 cert = LocalMachineStore.Find("MY", thumbprint);
                // An id the plug-in rejects still yields a certificate, only with an empty common
                // name.
                Assert.Equal("", cert.GetNameInfo(X509NameType.SimpleName, false));
            }
            finally
            {
                LocalMachineStore.Remove("MY", thumbprint);
            }
        }

        private static void SetRdpListener(string thumbprint, uint securityLayer)
        {
            using (ManagementObject listener = new ManagementObject(RdpListener))
            {
                listener["SSLCertificateSHA1Hash"] = thumbprint;
                listener["SecurityLayer"] = securityLayer;
                listener.Put();
            }
        }

        private static object RdpListenerValue(string property)
        {
            using (ManagementObject listener = new ManagementObject(RdpListener))
            {
                return listener[property];
            }
        }
    }
}
