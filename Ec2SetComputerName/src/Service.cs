/*
 * Renames the Windows computer after the instance's private IPv4 address, read from the instance
 * metadata service, so the name is "ip-" plus two uppercase hex digits per octet. Execute fetches
 * the address and checks that it has four dotted parts. It then builds the name and compares it
 * case-insensitively with the current host name. Only when they differ does it call WMI's
 * Win32_ComputerSystem.Rename. A successful rename queues a reboot through RebootRequester, while
 * the plugin's own reboot policy stays NO_REBOOT.
 */
namespace Ec2SetComputerName {
    using System;
    using System.Management;
    using System.Threading;
    using System.Text;
    using Logger;
    using Ec2Config;
    using InstanceMetaDataMgr;
    using System.Net;
    
    
    [Ec2ConfigPluginLoad(Public=true)]
    public class Service : IServices2 {
        
        ThreadPolicy IServices2.GetThreadPolicy() {
            return ThreadPolicy.EXECUTE_SAME_THREAD;
        }
        
        RebootPolicy IServices2.GetRebootPolicy() {
            return RebootPolicy.NO_REBOOT;
        }
        
        DefaultStatePolicy IServices2.GetDefaultState() {
            return DefaultStatePolicy.ENABLED;
        }
        
        bool IServices2.ShouldExecuteBeforeReady() {
            return true;
        }
        
        public void Execute() {
            try {
                // http://169.254.169.254/latest/meta-data/local-ipv4 
                string localip;
                InstanceMetaDataHndlr obj;
                try {
                    obj = new InstanceMetaDataHndlr();
                    // The fetched address is the only input to the new name, so any failure here
                    // ends the run with the name unchanged.
                    localip = obj.GetMetaData("meta-data/local-ipv4", true, 5, 10000);
                }
                catch (Exception ex) {
                    // When the metadata service cannot be reached, the plugin logs why, quits
                    // and leaves the name as it is.
                    LogIt("[Exception] '" + ex.Message + "'");
                    return;
                }
                // Split to 4 parts
                char[] split = {'.'};
                // Fewer or more than four parts stops the run with a console message, not a log
                // entry.
                string[] localParts = localip.Split(split);
                // Validate the IP is a valid IP Address
                if (localParts.Length != 4) {
                    System.Console.WriteLine("Invalid IP Address returned by Meta-data service!");
                    return;
                }
                // The initial capacity of 12 fits the expected result of "ip-" plus eight hex
                // digits, which is eleven characters.
                StringBuilder sb = new StringBuilder("ip-", 12);
                try {
                    foreach (string section in localParts) {
                        sb.Append(String.Format("{0:X2}", int.Parse(section)));
                    }
                }
                catch (FormatException excep) {
                    System.Console.WriteLine(excep.Message);
                    return;
                }
                {
                    // Proceed to rename (now that new name has been verified)
                    string newName = sb.ToString();
                    LogIt("Hostname : " + newName);
                    string curName = Dns.GetHostName();
                    LogIt("Current computer Hostname : " + curName);
                    // don't attempt to rename if the name is already set. (reboot again... ) 
                    if (curName.ToLower() == newName.ToLower()) {
                        Logger.LogWriter.Instance().WriteToLog("Hostname is already set.");
                        return;
                    }
                    LogIt("Attempting to rename host to: " + newName);
                    string qPath = "Win32_ComputerSystem.Name='" + Environment.MachineName + "'";
                    bool renamed = false;
                    // C# Dynamic Invocation of COM methods
                    using (ManagementObject mObj = new ManagementObject(qPath)) {
                        ManagementBaseObject mParam = mObj.GetMethodParameters("Rename");
                        mParam["Name"] = newName;
                        ManagementBaseObject mResult = mObj.InvokeMethod("Rename", mParam, null);
                        // Rename signals success with a ReturnValue of zero; any other code is
                        // logged as a failure.
                        renamed = (uint)mResult["ReturnValue"] == 0;
                    }
                    if (renamed) {
                        // Queue a reboot
                        string name = Thread.CurrentThread.Name;
                        // The reboot request is labelled with the thread's name, or with the
                        // plugin's name when the thread has none.
                        if (string.IsNullOrEmpty(name)) {
                            name = "Ec2SetComputerName";
                        }
                        RebootRequester.Instance.RequestReboot(new RebootRequester.RebootRequest(name, false));
                        LogIt("Host rename complete.  Reboot has been queued.");
                    }
                    else {
                        LogIt("Host Rename Failed.");
                    }
                }
            }
            catch (Exception ex) {
                // Any other exception is logged by its message only and swallowed, so Execute does
                // not throw to its caller.
                LogIt("[Exception] '" + ex.Message + "'");
            }
        }
        
        /// <summary>
        /// Every entry gets the plugin's name as a prefix, so its lines can be told apart in the
        /// shared log.
        /// </summary>
        private void LogIt(string message) {
            Logger.LogWriter.Instance().WriteToLog("Ec2SetComputerName: " + message);
        }
    }
}
