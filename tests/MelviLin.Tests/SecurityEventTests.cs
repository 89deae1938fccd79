/*
 * Runs the agent against a fake exporter and checks how security alarms turn into ITSM messages.
 * Each test builds a config and starts an AgentRun. It then places alarms on the exporter's
 * /api/HardwareEvents endpoint and waits for messages on the ingestion or close paths, or for log
 * lines. It finishes by waiting for the SecurityEvents cache to reach the expected count. The
 * filter patterns use leading or trailing "*", and excludeEvents decides whether a match keeps an
 * event or drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace MelviLin.Tests
{
    public class SecurityEventTests
    {
        private const string Itsm = "/ipaas/v1/ingestion/itsm";
        private const string Close = "/ipaas/v1/ingestion/itsm/close";

        /// <summary>
        /// Incident IDs come out as SerialNumber + "_" + deviceUid, so serial "1" on device "R1"
        /// gives "1_R1". props is built by plain concatenation, so a serial or status containing a
        /// quote would break its JSON.
        /// </summary>
        private static object Alarm(string serialNumber, string description, string ackStatus = "0")
        {
            return new
            {
                type = "Alarm",
                deviceUid = "R1",
                eventText = description,
                arrivalTime = DateTime.Now.ToString("s"),
                props = "{\"SerialNumber\":\"" + serialNumber + "\",\"AckStatus\":\"" + ackStatus + "\"}",
            };
        }

        /// <summary>
        /// The caller owns the returned run and must dispose it.
        /// </summary>
        private static AgentRun Run(bool excludeEvents, params string[] filterEvents)
        {
            var config = AgentRun.NewConfig(submitFrequency: 2);
            config.security_feed_enabled = true;
            config.excludeEvents = excludeEvents;
            config.filterEvents = new List<string>(filterEvents);
            var run = new AgentRun(config);
            run.Start();
            // Waiting for this log line ensures the feed is running before a test puts alarms on
            // the exporter.
            run.WaitForLog("Starting Security Events", 30);
            return run;
        }

        /// <summary>
        /// Sorting the IDs makes the assertions independent of the order in which messages were
        /// posted.
        /// </summary>
        private static List<string> Incidents(AgentRun run, string path)
        {
            return run.Messages(path).Select(message => (string)message["sourceSystemIncidentInfo"]["incidentID"]).OrderBy(id => id).ToList();
        }

        [Fact]
        public void IncludeFilterSendsMatchingEventsAndClosesAcknowledgedOnes()
        {
            // The expected IDs show matching ignores case: "*forced*" takes "Door Forced Open",
            // "*BATTERY" takes "Low battery", and "Tamper" takes only the exact text, so "Tamper
            // alarm" stays out.
            using (var run = Run(false, "*forced*", "held*", "*BATTERY", "Tamper"))
            {
                run.Exporter("/api/HardwareEvents", new { events = new[] {
                    Alarm("1", "Door Forced Open"), Alarm("2", "Door held open", "2"), Alarm("3", "Low battery"),
                    Alarm("4", "Tamper"), Alarm("5", "Tamper alarm"), Alarm("6", "Power restored", "1") } });

                // Single throws unless exactly one of the three posted messages carries this
                // description.
                var incident = run.WaitForMessages(Itsm, 3, 30).Single(message => (string)message["incidentDetails"]["Description"] == "Door Forced Open");
                run.WaitForMessages(Close, 1, 30);
                // The cache must empty once sending and closing are done.
                run.WaitForCache("SecurityEvents", 0, 10);
                Assert.Equal("1_R1", (string)incident["sourceSystemIncidentInfo"]["incidentID"]);
                Assert.Equal("OnGuard - Security", (string)incident["header"]["sourceSystemType"]);
                Assert.Equal(new[] { "1_R1", "3_R1", "4_R1" }, Incidents(run, Itsm));
                // Only alarm 2, with AckStatus "2", goes to the close path; "Power restored" with
                // AckStatus "1" is neither closed nor sent.
                Assert.Equal(new[] { "2_R1" }, Incidents(run, Close));
                run.Stop();
            }
        }

        [Fact]
        public void ExcludeFilterSendsTheOtherEvents()
        {
            // In exclude mode "*door*" drops "Door Forced Open" and passes the other two events.
            using (var run = Run(true, "*door*"))
            {
                // The event without props is sent too, with a made-up incident ID.
                run.Exporter("/api/HardwareEvents", new { events = new[] { Alarm("1", "Door Forced Open"), Alarm("2", "Low battery"),
                    new { deviceUid = "R1", eventText = "Power restored", arrivalTime = DateTime.Now.ToString("s") } } });

                run.WaitForMessages(Itsm, 2, 30);
                run.WaitForCache("SecurityEvents", 0, 10);
                Assert.Equal(new[] { "Low battery", "Power restored" }, run.Messages(Itsm).Select(message => (string)message["incidentDetails"]["Description"]).OrderBy(text => text));
                Assert.Contains("2_R1", Incidents(run, Itsm));
                run.Stop();
            }
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void WithoutFilterTheIncludeModeIgnoresEveryEventAndTheExcludeModeNone(bool excludeEvents, int sent)
        {
            // With an empty filter list, include mode sends 0 events and exclude mode sends 1.
            using (var run = Run(excludeEvents))
            {
                run.Exporter("/api/HardwareEvents", new { events = new[] { Alarm("1", "Door Forced Open") } });

                run.WaitForLog("Sent " + sent + " ITSM event(s)", 30);
                run.WaitForCache("SecurityEvents", 0, 10);
                Assert.Equal(sent, run.Messages(Itsm).Count);
                run.Stop();
            }
        }

        [Fact]
        public void AFullBatchThatFailsWaitsForTheNextRun()
        {
            var config = AgentRun.NewConfig(submitFrequency: 10);
            config.security_feed_enabled = true;
            config.filterEvents = new List<string> { "*" };
            using (var run = new AgentRun(config))
            {
                run.Start();
                run.WaitForLog("Starting ProcessItsmEvents", 30);
                // The platform is stopped before alarms arrive, so posting all 1000 events fails.
                run.StopPlatform();
                run.Exporter("/api/HardwareEvents", new { events = Enumerable.Range(0, 1000).Select(i => Alarm(i.ToString(), "Door Forced Open")).ToArray() });
                run.WaitForLog("Number of ITSM events to send: 1000", 60);
                // This pause gives the agent time to repeat the send within the same run if it
                // were going to.
                Thread.Sleep(5000);

                Assert.Equal(1, AgentRun.Count(run.Log, "Number of ITSM events to send: 1000"));
                // A single attempt plus all 1000 events still cached show the failed batch is held
                // for later.
                Assert.Equal(1000, run.Cached("SecurityEvents"));
                run.Stop();
            }
        }

        [Fact]
        public void WithTheFeedOffNothingIsPolled()
        {
            // security_feed_enabled is left unset, even though the filter "*" would match
            // everything.
            var config = AgentRun.NewConfig();
            config.filterEvents = new List<string> { "*" };
            using (var run = new AgentRun(config))
            {
                run.Start();
                run.WaitForLog("Starting Security Events", 30);
                run.Exporter("/api/HardwareEvents", new { events = new[] { Alarm("1", "Door Forced Open") } });
                Thread.Sleep(3000);

                // The one alarm is still on the exporter, and nothing reaches the ingestion path.
                Assert.Single(run.Exporter("/api/HardwareEvents")["events"]);
                Assert.Empty(run.Messages(Itsm));
                run.Stop();
            }
        }
    }
}
