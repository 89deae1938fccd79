/*
 * Checks that heartbeats report a healthy target connection at first and, once the exporter
 * reports Offline, carry exactly one error.
 */
using System.Linq;
using Xunit;

namespace MelviLin.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void HeartbeatsCarryTheErrorsOfTheBroker()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(heartBeatFrequency: 1)))
            {
                run.Start();
                var healthy = run.WaitForMessages("/ipaas/v1/agent/heartbeat", 2, 30)[1];
                Assert.Equal("RUNNING", (string)healthy["currentState"]);
                Assert.True((bool)healthy["targetConnectionIsHealthy"]);
                Assert.Empty(healthy["errors"]);

                run.Exporter("/api/Status", new { status = "Offline" });
                // Any later beat may be the first unhealthy one, so it is found by its flag rather
                // than by its position.
                var unhealthy = run.WaitForMessage("/ipaas/v1/agent/heartbeat", beat => !(bool)beat["targetConnectionIsHealthy"], 10);
                Assert.Equal("Client is not healthy", (string)unhealthy["errors"].Single()["message"]);
                run.Stop();
            }
        }
    }
}
