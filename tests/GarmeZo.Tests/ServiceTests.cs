using System.Threading;
using Xunit;

namespace GarmeZo.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartRunsTheOptoAndLinxThreadsAndStopEndsThem()
        {
            long log = Plant.Mark(Plant.Log);
            long linx = Plant.Mark("linx.out");
            svcJalmeLor svc = new svcJalmeLor();
            // The cast passes the empty array as the single argument rather than as the params
            // list.
            Plant.Call(svc, "OnStart", (object)new string[0]);
            // Waits at most 300 × 100 ms, 30 seconds, and then stops anyway.
            for (int i = 0; i < 300 && !Plant.Since(Plant.Log, log).Contains("Started Linx Thread"); i++)
                Thread.Sleep(100);
            Plant.Call(svc, "OnStop");

            string lines = Plant.Since(Plant.Log, log);
            Assert.Contains("Sending Reset...", lines);
            Assert.Contains("Opto Reset Complete", lines);
            Assert.Contains("Started Linx Thread", lines);
            Assert.Contains("Stopping Linx/Opto Process", lines);
            Assert.Contains("Opto and Linx process stopped", lines);
            Assert.Contains("POLLED. ECHO OFF. LINEFEED OFF.", Plant.Since("linx.out", linx));
        }
    }
}
