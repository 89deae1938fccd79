/*
 * Checks that with a proxy configured, the agent's platform calls travel through it.
 */
using MelviLin.utils;
using Xunit;

namespace MelviLin.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void PlatformCallsGoThroughTheProxy()
        {
            using (var run = new AgentRun(AgentRun.NewConfig(heartBeatFrequency: 1)))
            {
                // .invalid names do not resolve, so heartbeats can reach the platform script only
                // through the proxy URL, which points at that same script's port.
                run.Settings["baseUrl"] = "http://platform.invalid/";
                run.Settings["proxyUrl"] = "http://127.0.0.1:" + run.PlatformPort + "/";
                run.Settings["proxyUsername"] = "proxy-user";
                run.Settings["proxyPassword"] = Secure.EncryptString("proxy-password");
                run.Start();

                run.WaitForMessages("/ipaas/v1/agent/heartbeat", 2, 30);
                Assert.Contains("Enabling proxy", run.Log);
                run.Stop();
            }
        }
    }
}
