/*
 * Configures the certificate used by Remote Desktop on older Windows, as a plugin run through the
 * IServices interface. On major version 5 or lower, Execute reads the instance ID from metadata,
 * builds a certificate subject from it, and has CertificateGenerator create a certificate. It then
 * writes that certificate's thumbprint to the RDP-Tcp entry through WMI and reads the entry back
 * to log it. Newer versions only log that the system-generated certificate is kept. Each step
 * reports through LogIt, and failures are logged rather than rethrown.
 */
using Ec2Config;
using System;

using Ec2GenerateCertificate;
using System.Management;
using System.Security.Cryptography.X509Certificates;

using Logger;
using InstanceMetaDataMgr;
using System.Text.RegularExpressions;

namespace Ec2ConfigureRDP
{
    [Ec2ConfigPluginLoad(Public = true)]
    public class Service : IServices
    {
        private const bool DEBUG = false;
        private const string m_ModuleName = "EC2ConfigureRDP";
        private const string INSTANCE_ID_URL = "http://169.254.169.254/latest/meta-data/instance-id";
        /// <summary>
        /// Prefixed to the instance ID to form the certificate subject, so instance i-0abc123 gives
        /// this prefix followed by i-0abc123.
        /// </summary>
        private const string CERT_X500_DN_PREFIX = "O=Amazon.com, OU=EC2, CN=";

        public string GetThreadPolicy()
        {
            return "New";
        }

        public string GetRebootPolicy()
        {
            return "DoNotReboot";
        }

        public string GetDefaultState()
        {
            return "Disabled";
        }

        public bool ShouldExecuteBeforeReady()
        {
            return true;
        }

        public void Execute()
        {
            String instanceID = String.Empty;
            String subjectName = String.Empty;
            String generatedthumbPrint = String.Empty;

            // Only major version 5 or lower takes the generation path, which is why
            // setRDPCertificate below is reached only on version 5 here.
            if (Environment.OSVersion.Version.Major <= 5)
            {
                try
                {
                    instanceID = getInstanceId();
                    // If getInstanceId returned null, string concatenation treats it as empty, so
                    // the subject ends at "CN=".
                    subjectName = CERT_X500_DN_PREFIX + instanceID;

                    LogIt("Generating new x509 cert for RDP with subject:" + subjectName );
                    // Passes a five-year span starting now and the store name "MY", and uses the
                    // returned thumbprint for the WMI update.
                    generatedthumbPrint = CertificateGenerator.GenerateCertificate(subjectName,
                                                                    DateTime.Now, DateTime.Now.AddYears(5), "MY");

                    LogIt("Setting RDP Certificate to Certificate: " + generatedthumbPrint);
                    // An exception from setRDPCertificate lands in the catch below and skips the
                    // read-back that follows.
                    setRDPCertificate(generatedthumbPrint.ToLower());
                    OutputCurrentRDPThumbprint(subjectName);
                }
                catch (Exception e)
                {
                    LogIt("Exception while running cert generation : " + e.ToString());
                }
            }
            else
            {
                LogIt(String.Format("Windows version {0}... relying auto-generated RDP certificate.", 
                    Environment.OSVersion.VersionString));
            }

            LogIt("RDP Certificate setup complete");
        }
        /// <summary>
        /// Logs information about the certificate used for TermSrv
        /// </summary>
        /// <param name="subjectName">Subject name used for new certificate (null if not generated)</param>
        private static void OutputCurrentRDPThumbprint(string subjectName)
        {
            // The namespace is chosen by major version: 5 uses root\CIMV2, while 6 and 7 use the
            // TerminalServices namespace.
            ManagementScope ms = new ManagementScope();

            switch (Environment.OSVersion.Version.Major)
            {
                case 5:     //XP
                    ms.Path = new ManagementPath(@"\\.\root\CIMV2");
                    break;
                case 6:     //Vista
                case 7:
                    ms.Path = new ManagementPath(@"\\.\root\CIMV2\TerminalServices");
                    break;
                default:
                    // The path stays unset here, so Connect may fail, and that failure is caught
                    // and logged below.
                    LogIt("Plugin doesn't understand how to deal with Windows version '" + Environment.OSVersion.VersionString + "'.  RDP Functions may fail!");
                    break;
            }

            try
            {
                ms.Connect();
                ObjectQuery oq = new ObjectQuery("SELECT * FROM Win32_TSGeneralSetting WHERE TerminalName = 'RDP-Tcp'");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, oq);
                ManagementObjectCollection objectReturnedByQuery = mos.Get();
                foreach (ManagementObject mo in objectReturnedByQuery)
                {
                    LogIt("Thumprint of RDP certificate is " + mo["SSLCertificateSHA1Hash"]);
                    // An empty subject is passed on as null, and a null subject is also passed on
                    // unchanged.
                    GlobalClass.OutputCertificateInformation(String.IsNullOrEmpty(subjectName) ? null : subjectName, (String)mo["SSLCertificateSHA1Hash"]);
                }
            }
            catch (Exception e)
            {
                LogIt("Error attempting to determine RDP certificate value: " + e.Message);
            }
        }

        private void logDebug(string value)
        {
        }

        /// <summary>
        /// Every message is prefixed with the module name and goes to the shared LogWriter
        /// instance.
        /// </summary>
        private static void LogIt(String value)
        {
            LogWriter.Instance().WriteToLog(m_ModuleName + ": " + value);
        }

        private String getInstanceId()
        {
            String content;

            try
            {
                InstanceMetaDataHndlr instanceMetaDataHndlr = new InstanceMetaDataHndlr();
                // Any exception from the metadata read is logged and turned into a null return.
                content = instanceMetaDataHndlr.GetMetaData("meta-data/instance-id", true);
            }
            catch (Exception e)
            {
                LogIt("Error reading instance-id from instance meta-data: " + e.Message);
                return null;
            }

            // Requires "i-" followed by one or more letters or digits, ignoring case, so
            // "i-0abc123" passes and "0abc123" is rejected with a null return.
            Regex regex = new Regex("^i-[a-z0-9]+$", RegexOptions.IgnoreCase);

            if (!regex.IsMatch(content))
            {
                LogIt("Invalid instanceId found in instance meta-data");
                return null;
            }

            return content;
        }

        /// <summary>
        /// Unlike OutputCurrentRDPThumbprint, this method has no try block, so WMI errors go to the
        /// caller, and only versions 5 and 6 get a namespace path.
        /// </summary>
        private static void setRDPCertificate(string thumbprint)
        {
            ManagementScope ms = new ManagementScope();

            switch (Environment.OSVersion.Version.Major)
            {
                case 5:         // Windows XP, 2003
                    ms.Path = new ManagementPath(@"\\.\root\CIMV2");
                    break;
                case 6:         //Vista
                    ms.Path = new ManagementPath(@"\\.\root\CIMV2\TerminalServices");
                    break;
            }

            ms.Connect();

            ObjectQuery oq = new ObjectQuery("SELECT * FROM Win32_TSGeneralSetting WHERE TerminalName = 'RDP-Tcp'");

            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, oq);
            ManagementObjectCollection objectReturnedByQuery = mos.Get();

            foreach (ManagementObject mo in objectReturnedByQuery)
            {
                // The hash property is set on the local object, and Put writes it back before the
                // method call that follows.
                mo["SSLCertificateSHA1Hash"] = thumbprint;
                mo.Put();

                object[] methodArgs = { 1 };
                // SetSecurityLayer is invoked with the single argument 1 on each matching RDP-Tcp
                // setting.
                mo.InvokeMethod("SetSecurityLayer", methodArgs);
            }
        }

        private void dumpCollection(X509Certificate2Collection collection)
        {
        }
    }
}
