/*
 * Checks that the readers the exporter lists are split by status between the readers path and the
 * readersmapping path.
 */
using System.Linq;
using Xunit;

namespace MelviLin.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void ReadersAreSentAndMappingsOfDeletedReadersDeleted()
        {
            using (var run = new AgentRun(AgentRun.NewConfig()))
            {
                run.Exporter("/api/Reader", new { readerList = new[] {
                    new { deviceUid = "R1", description = "Lobby", status = "Online" },
                    new { deviceUid = "R2", description = "Old gate", status = "Deleted" } } });
                run.Start();

                // Single asserts each list holds exactly one reader: R1, still Online, goes to
                // readers, and R2, marked Deleted, goes to readersmapping.
                var sent = run.WaitForMessages("/ipaas/v1/ingestion/safety/readers", 1, 30)[0]["readerList"].Single();
                var deleted = run.WaitForMessages("/ipaas/v1/ingestion/safety/readersmapping", 1, 30)[0]["readerList"].Single();
                Assert.Equal("R1", (string)sent["id"]);
                Assert.Equal("Lobby", (string)sent["description"]);
                Assert.Equal("R2", (string)deleted["id"]);
                run.Stop();
            }
        }
    }
}
