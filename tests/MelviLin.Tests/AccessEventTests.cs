/*
 * Starts the agent through AgentRun, posts access swipes to the exporter process and checks what
 * reaches the safety ingestion path and what stays in the AccessEvents cache. The first test
 * covers which swipes are sent and how they are keyed. The second keeps the platform down to show
 * that unsent events stay cached and go out once it is back.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace MelviLin.Tests
{
    public class AccessEventTests
    {
        private const string Safety = "/ipaas/v1/ingestion/safety";

        /// <summary>
        /// Anonymous object whose property names become the JSON keys the exporter takes; arrival
        /// is written in the sortable "s" format, yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        private static object Swipe(string badgeId, string type, DateTime arrival, string cardholderId = null)
        {
            return new { badgeId, cardholderId, deviceUid = "R1", type, arrivalTime = arrival.ToString("s") };
        }

        [Fact]
        public void NewestSwipeOfEachBadgeIsSentAndTheRestDropped()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(submitFrequency: 5)))
            {
                run.Start();
                // Swipes are posted only after the agent logs that its event-sending task has
                // started.
                run.WaitForLog("Starting ProcessSafetyEvents", 30);
                DateTime now = DateTime.Now;
                // Six swipes: two of B1, one of B2, one carrying cardholder C9, one 13 hours old
                // and one with a blank badge; only three are expected to be sent.
                run.Exporter("/api/AccessEvents", new { locations = new[] {
                    Swipe("B1", "first", now), Swipe("B1", "second", now), Swipe("B2", "only", now),
                    Swipe("B9", "cardholder", now, "C9"), Swipe("B3", "expired", now.AddHours(-13)), Swipe(" ", "blank", now) } });

                var message = run.WaitForMessages(Safety, 1, 30)[0];
                Assert.Equal("OnGuard - Access", (string)message["header"]["sourceSystemType"]);
                // Keyed by badgeId, so the C9 entry shows the cardholder id taking the badge's
                // place, and B1 must map to "second", the later of its two swipes.
                var sent = message["locations"].ToDictionary(location => (string)location["badgeId"], location => (string)location["type"]);
                Assert.Equal(3, sent.Count);
                Assert.Equal("second", sent["B1"]);
                Assert.Equal("only", sent["B2"]);
                Assert.Equal("cardholder", sent["C9"]);
                Assert.All(message["locations"], location => Assert.Equal("R1", (string)location["readerId"]));
                // The cache empties after the send, including the old and blank swipes that were
                // not sent, and only one safety message is ever posted.
                run.WaitForCache("AccessEvents", 0, 10);
                Assert.Single(run.Messages(Safety));
                run.Stop();
            }
        }

        [Fact]
        public void EventsStayCachedWhileTheSendFails()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(submitFrequency: 10)))
            {
                run.Start();
                run.WaitForLog("Starting ProcessSafetyEvents", 30);
                run.StopPlatform();
                // A full batch is tried once a run.
                run.Exporter("/api/AccessEvents", new { locations = Enumerable.Range(0, 1000).Select(i => Swipe("B" + i, "Granted", DateTime.Now)).ToArray() });
                run.WaitForLog("Number of Safety events to send: 1000", 60);
                run.WaitForLog("Failed to send Safety events.", 30);
                // The 5 seconds check that no second attempt for the 1000 follows the failure
                // right away and that no row leaves the cache.
                Thread.Sleep(5000);
                Assert.Equal(1, AgentRun.Count(run.Log, "Number of Safety events to send: 1000"));
                Assert.Equal(1000, run.Cached("AccessEvents"));

                run.StartPlatform();
                // Once the platform is back on the same port, all 1000 arrive in a single message.
                Assert.Equal(1000, run.WaitForMessages(Safety, 1, 30)[0]["locations"].Count());
                run.WaitForCache("AccessEvents", 0, 10);
                run.Stop();
            }
        }
    }
}
