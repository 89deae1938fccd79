/*
 * Starts the agent as a service with a heartbeat frequency of 1, checks that it connects and sends
 * a heartbeat, then stops it and expects both the exit and stopped log lines.
 */
using Xunit;

namespace MelviLin.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void MonoServiceStartsTheAgentAndSigtermStopsIt()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(heartBeatFrequency: 1)))
            {
                run.StartService();
                run.WaitForLog("IPAAS connection started", 30);
                run.WaitForMessages("/ipaas/v1/agent/heartbeat", 1, 30);

                run.Stop();
                run.WaitForLog("Exiting service", 30);
                run.WaitForLog("Stopped service", 30);
            }
        }
    }
}
