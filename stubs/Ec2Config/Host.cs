// Stand-in for the Windows configuration service: loads the plug-in assemblies named on the
// command line, runs each plug-in class in them and logs the reboot requests they queued.
using System;
using System.Reflection;
using Logger;

namespace Ec2Config
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
                {
                    if (!type.IsDefined(typeof(Ec2ConfigPluginLoadAttribute), false))
                    {
                        continue;
                    }

                    object plugin = Activator.CreateInstance(type);
                    IServices services = plugin as IServices;
                    IServices2 services2 = plugin as IServices2;
                    if (services != null)
                    {
                        Log(type, services.GetThreadPolicy(), services.GetRebootPolicy(), services.GetDefaultState(), services.ShouldExecuteBeforeReady());
                        services.Execute();
                    }
                    else if (services2 != null)
                    {
                        Log(type, services2.GetThreadPolicy(), services2.GetRebootPolicy(), services2.GetDefaultState(), services2.ShouldExecuteBeforeReady());
                        services2.Execute();
                    }
                }
            }

            foreach (RebootRequester.RebootRequest request in RebootRequester.Instance.Requests)
            {
                LogWriter.Instance().WriteToLog(String.Format("Reboot queued by {0} (immediate: {1})", request.Requester, request.Immediate));
            }
        }

        private static void Log(Type type, object threadPolicy, object rebootPolicy, object defaultState, bool beforeReady)
        {
            LogWriter.Instance().WriteToLog(String.Format("{0}: thread policy {1}, reboot policy {2}, default state {3}, executes before ready: {4}",
                type.FullName, threadPolicy, rebootPolicy, defaultState, beforeReady));
        }
    }
}
