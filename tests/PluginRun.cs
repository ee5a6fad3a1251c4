using System;
using System.IO;
using Ec2Config;
using Xunit;

// The plug-ins share the stand-ins' process-wide state (console, environment, WMI repository, reboot queue).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs a plug-in through the host stand-in against a metadata folder of the test's own.</summary>
    internal static class PluginRun
    {
        /// <summary>Returns what the run printed; a null value leaves the metadata service unset.</summary>
        public static string Run(Type plugin, string metadataName, string metadataValue)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "meta-data"));
            File.WriteAllText(Path.Combine(folder, "meta-data", metadataName), metadataValue ?? "");
            Environment.SetEnvironmentVariable("INSTANCE_METADATA_URL", metadataValue == null ? null : new Uri(folder + "/").AbsoluteUri);

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Host.Main(new[] { plugin.Assembly.Location });
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("INSTANCE_METADATA_URL", null);
                Directory.Delete(folder, true);
            }
            return output.ToString();
        }
    }
}
