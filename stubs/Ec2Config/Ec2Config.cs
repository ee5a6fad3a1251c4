// Stand-in for the contract of the Windows configuration service that hosts the plug-ins:
// the plug-in attribute and interfaces, and the services it offers them.
using System;
using System.Collections.Generic;

namespace Ec2Config
{
    /// <summary>Marks a class that the host creates and runs as a plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class Ec2ConfigPluginLoadAttribute : Attribute
    {
        public bool Public { get; set; }
    }

    /// <summary>A plug-in that states its policies as strings.</summary>
    public interface IServices
    {
        string GetThreadPolicy();
        string GetRebootPolicy();
        string GetDefaultState();
        bool ShouldExecuteBeforeReady();
        void Execute();
    }

    public enum ThreadPolicy
    {
        EXECUTE_SAME_THREAD
    }

    public enum RebootPolicy
    {
        NO_REBOOT
    }

    public enum DefaultStatePolicy
    {
        ENABLED
    }

    /// <summary>A plug-in that states its policies as enums.</summary>
    public interface IServices2
    {
        ThreadPolicy GetThreadPolicy();
        RebootPolicy GetRebootPolicy();
        DefaultStatePolicy GetDefaultState();
        bool ShouldExecuteBeforeReady();
        void Execute();
    }

    public static class GlobalClass
    {
        /// <summary>Prints the RDP certificate's subject (null: none was generated) and thumbprint.</summary>
        public static void OutputCertificateInformation(string subjectName, string thumbprint)
        {
            Console.WriteLine("RDP certificate subject: " + (subjectName ?? "(none generated)"));
            Console.WriteLine("RDP certificate thumbprint: " + thumbprint);
        }
    }

    /// <summary>Queues the plug-ins' reboot requests; nothing here ever reboots the machine.</summary>
    public class RebootRequester
    {
        public static readonly RebootRequester Instance = new RebootRequester();

        private readonly List<RebootRequest> m_Requests = new List<RebootRequest>();

        public class RebootRequest
        {
            public RebootRequest(string requester, bool immediate)
            {
                Requester = requester;
                Immediate = immediate;
            }

            public string Requester { get; private set; }
            public bool Immediate { get; private set; }
        }

        public IList<RebootRequest> Requests
        {
            get { return m_Requests.AsReadOnly(); }
        }

        public void RequestReboot(RebootRequest request)
        {
            m_Requests.Add(request);
        }
    }
}
