/*
 * With the exporter reporting Offline and forced validation on, the agent validates both sides but
 * does not connect. Once the status turns Online it validates PACS again and connects.
 */
using Xunit;

namespace MelviLin.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartIsValidatedAndRetriedUntilTheExporterIsOnline()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(), status: "Offline"))
            {
                run.Settings["forceValidation"] = "true";
                run.Start();
                run.WaitForLog("PACS source status: Offline", 30);
                Assert.Contains("*** IPAAS VALIDATION DONE ***", run.Log);
                Assert.Contains("*** PACS VALIDATION DONE ***", run.Log);
                Assert.Contains("-- status:Offline", run.Log);
                Assert.DoesNotContain("IPAAS connection started", run.Log);

                run.Exporter("/api/Status", new { status = "Online" });
                run.WaitForLog("IPAAS connection started", 45);
                // A count of 2 shows startup repeated the PACS check after the first Offline
                // result.
                Assert.Equal(2, AgentRun.Count(run.Log, "*** PACS VALIDATION DONE ***"));
                run.Stop();
            }
        }
    }
}
