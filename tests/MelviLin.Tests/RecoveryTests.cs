/*
 * Checks that an Offline exporter makes the agent tear down and rebuild its pipeline, staying
 * stopped until the exporter reports Online again.
 */
using System.Threading;
using Xunit;

namespace MelviLin.Tests
{
    public class RecoveryTests
    {
        [Fact]
        public void OfflineExporterRestartsThePipelineUntilItIsBack()
        {
            const string heartbeat = "/ipaas/v1/agent/heartbeat";
            using (var run = new AgentRun(AgentRun.NewConfig(heartBeatFrequency: 1)))
            {
                run.Start();
                run.WaitForLog("Starting Heartbeat", 30);
                run.Exporter("/api/Status", new { status = "Offline" });
                run.WaitForLog("Attempting to recover service", 120);
                run.WaitForLog("PACS source status: Offline", 30);

                // The old broker is torn down: its heartbeat no longer runs.
                int beats = run.Messages(heartbeat).Count;
                // Three seconds span three 1-second heartbeat intervals, so an unchanged count
                // shows the heartbeat has stopped.
                Thread.Sleep(3000);
                Assert.Equal(beats, run.Messages(heartbeat).Count);

                run.Exporter("/api/Status", new { status = "Online" });
                // Two lines are needed: one from the first start and one from the pipeline rebuilt
                // after recovery.
                run.WaitForLog("IPAAS connection started", 60, 2);
                run.WaitForMessages(heartbeat, beats + 2, 30);
                Assert.Equal(0, run.Stop());
            }
        }
    }
}
