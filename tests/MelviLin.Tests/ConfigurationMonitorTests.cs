/*
 * Checks two parts of the agent's configuration handling: the system name it puts in message
 * headers for each PACS type, and how an edited agent-config.json is picked up, passed on to the
 * exporter and applied to the running tasks.
 */
using Xunit;

namespace MelviLin.Tests
{
    public class ConfigurationMonitorTests
    {
        [Theory]
        [InlineData("OpenAccess", "OnGuard")]
        [InlineData("Ccure9000", "CCure9000")]
        [InlineData("Genetec", "Genetec")]
        public void SystemTypeNamesTheSourceInTheMessages(string pacsType, string systemName)
        {
            // The PACS type goes to the exporter script; the expected name is the prefix before "
            // - Config" in the readers message header.
            using (var run = new AgentRun(AgentRun.NewConfig(), pacsType))
            {
                run.Exporter("/api/Reader", new { readerList = new[] { new { deviceUid = "R1", description = "Lobby", status = "Online" } } });
                run.Start();
                var message = run.WaitForMessages("/ipaas/v1/ingestion/safety/readers", 1, 30)[0];

                Assert.Equal(systemName + " - Config", (string)message["header"]["sourceSystemType"]);
                run.Stop();
            }
        }

        [Fact]
        public void EditedConfigurationIsPostedToTheExporterAndRebuildsTheTasks()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(heartBeatFrequency: 30)))
            {
                run.Start();
                run.WaitForLog("Starting Heartbeat; interval: 30 seconds", 30);
                Assert.Equal("BadgeId", (string)run.Exporter("/api/PacsConfig")["cardholderIdField"]);

                var edited = AgentRun.NewConfig(heartBeatFrequency: 1);
                edited.badge_id_field_name = "EmployeeId";
                run.WriteAgentConfig(edited);
                // Allows a little more than the 60-second config_request_frequency that NewConfig
                // sets.
                run.WaitForLog("New configuration detected", 70);
                run.WaitForLog("Starting Heartbeat; interval: 1 seconds", 10);
                Assert.Equal("EmployeeId", (string)run.Exporter("/api/PacsConfig")["cardholderIdField"]);
                // Four heartbeats within 10 seconds can only come from the new 1-second interval,
                // not the old 30.
                run.WaitForMessages("/ipaas/v1/agent/heartbeat", 4, 10);
                run.Stop();
            }
        }
    }
}
