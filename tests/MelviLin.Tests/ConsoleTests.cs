/*
 * Runs the agent in console mode with and without its -dontsend and -dontlisten flags and checks
 * the log, the cache and what reaches the platform. The first test also shows how unusable poll
 * interval values are replaced and that Enter stops the agent even when the platform is down.
 */
using System;
using System.Threading;
using Xunit;

namespace MelviLin.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void EnterStopsTheAgentThatCannotReachThePlatform()
        {
            using (var run = new AgentRun(AgentRun.NewConfig()))
            {
                run.StopPlatform();
                // 0 and a non-number are both rejected: the log then shows 30 for access and 5 for
                // security, while the valid 45 for the timeout is kept.
                run.Settings["pacsAccessPollInterval"] = "0";
                run.Settings["pacsSecurityPollInterval"] = "five";
                run.Settings["pacsConnectionTimeout"] = "45";
                run.Start();
                // The platform was stopped before start, so the agent logs its connection failure;
                // Enter must still stop it with exit code 0.
                run.WaitForLog("Could not connect to Alrorix!", 30);

                Assert.Equal(0, run.Stop());
                Assert.Contains("STARTING MELVILIN", run.Log);
                Assert.Contains("PACS Access polling interval (in seconds): 30", run.Log);
                Assert.Contains("PACS Access security interval (in seconds): 5", run.Log);
                Assert.Contains("PACS connection timeout (in seconds): 45", run.Log);
                Assert.DoesNotContain("VALIDATION", run.Log);
                Assert.Contains("Stopped service", run.Log);
            }
        }

        [Fact]
        public void DontSendCachesEventsAndSendsNone()
        {
            // With submitFrequency 1, the 3-second pause below spans about three send intervals.
            using (var run = new AgentRun(AgentRun.NewConfig(submitFrequency: 1)))
            {
                run.Exporter("/api/Reader", new { readerList = new[] { new { deviceUid = "R1", description = "Lobby", status = "Online" } } });
                run.Start("-dontsend");
                run.WaitForLog("Starting ProcessSafetyEvents", 30);
                string now = DateTime.Now.ToString("s");
                run.Exporter("/api/AccessEvents", new { locations = new[] { new { badgeId = "B1", deviceUid = "R1", type = "Granted", arrivalTime = now }, new { badgeId = "B2", deviceUid = "R1", type = "Granted", arrivalTime = now } } });
                // Both swipes reach the collector and stay in the cache, yet neither the safety
                // path nor the readers path receives anything.
                run.WaitForLog("Collector received 2 access events", 30);
                Thread.Sleep(3000);

                Assert.Equal(2, run.Cached("AccessEvents"));
                Assert.Empty(run.Messages("/ipaas/v1/ingestion/safety"));
                Assert.Empty(run.Messages("/ipaas/v1/ingestion/safety/readers"));
                run.Stop();
            }
        }

        [Fact]
        public void DontListenLeavesTheCollectorDisabled()
        {
            var config = AgentRun.NewConfig();
            // The security feed is on, so only -dontlisten keeps the hardware event from being
            // collected.
            config.security_feed_enabled = true;
            using (var run = new AgentRun(config))
            {
                run.Exporter("/api/Reader", new { readerList = new[] { new { deviceUid = "R1", description = "Lobby", status = "Online" } } });
                run.Start("-dontlisten");
                run.WaitForLog("Starting Security Events", 30);
                run.Exporter("/api/HardwareEvents", new { events = new[] { new { deviceUid = "R1", eventText = "Door Forced Open", arrivalTime = DateTime.Now.ToString("s"), props = "{}" } } });
                // Three access polls give the collector time to take the hardware event, which the
                // exporter must still list afterwards.
                run.WaitForLog("Polling access events", 30, 3);

                Assert.DoesNotContain("The PACSCollector is now enabled", run.Log);
                Assert.Single(run.Exporter("/api/HardwareEvents")["events"]);
                Assert.Empty(run.Messages("/ipaas/v1/ingestion/safety/readers"));
                run.Stop();
            }
        }
    }
}
