/*
 * Runs the Ec2SetComputerName plug-in with a local-ipv4 metadata value and checks the rename it
 * prints and the reboot it queues. An address without four numeric parts, or no metadata service
 * at all, must lead to neither.
 */
using Ec2Config;
using Xunit;

namespace Tests
{
    public class SetComputerNameTests
    {
        [Fact]
        public void Execute_RenamesToHexOctetsAndQueuesReboot()
        {
            // The reboot queue is a process-wide singleton that is never emptied, so only its
            // growth during the run is compared.
            int queued = RebootRequester.Instance.Requests.Count;

            string output = PluginRun.Run(typeof(Ec2SetComputerName.Service), "local-ipv4", "10.1.2.3");

            // Each octet becomes two upper-case hex digits, so 10, 1, 2 and 3 give 0A, 01, 02 and
            // 03.
            Assert.Contains("Attempting to rename host to: ip-0A010203", output);
            Assert.Contains("Host rename complete.", output);
            Assert.Equal(queued + 1, RebootRequester.Instance.Requests.Count);
        }

        [Theory]
        [InlineData("10.1.2")]
        [InlineData("10.1.x.3")]
        [InlineData(null)]
        public void Execute_NoUsableAddress_NeitherRenamesNorQueues(string localIpv4)
        {
            int queued = RebootRequester.Instance.Requests.Count;

            string output = PluginRun.Run(typeof(Ec2SetComputerName.Service), "local-ipv4", localIpv4);

            Assert.DoesNotContain("Attempting to rename", output);
            Assert.Equal(queued, RebootRequester.Instance.Requests.Count);
        }
    }
}
