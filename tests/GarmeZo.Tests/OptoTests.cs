using System;
using System.Data;
using Xunit;

namespace GarmeZo.Tests
{
    public class OptoTests
    {
        /// <summary>
        /// For example, ("A", 101, 40) gives "A 261214 0800 261214 0805 101 000040": the machine is
        /// padded to three digits and the count to six.
        /// </summary>
        static string CountLine(string type, int machine, int count)
        {
            return string.Format("{0} 261214 0800 261214 0805 {1:000} {2:000000}", type, machine, count);
        }

        [Fact]
        public void ResetSetsTheClocksAndPollsCountsIntoTheSchedule()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Marking before the run makes Plant.Since return only what this test sent.
            long sent = Plant.Mark("opto.out");
            Plant.Feed("opto", "?0 " + CountLine("A", n, 40));
            OptoHandler opto = new OptoHandler();
            opto.OptoPort = Plant.OptoLine();
            try
            {
                Assert.True(opto.OptoReset("Continue"));
            }
            finally
            {
                // Closing in finally frees the port for the next test even when the reset fails.
                opto.OptoPort.Close();
            }

            string lines = Plant.Since("opto.out", sent);
            Assert.Contains("S0T=4", lines);
            Assert.Contains("S1D=4", lines);
            Assert.DoesNotContain("S2T", lines);
            Assert.Contains("?1", lines);
            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal("D00", schd["status"]);
            // The 40 counted is added to the starting 100, giving 140.
            Assert.Equal(140, schd["tot_count"]);
            // Taken from the second time field of the count line, 0805.
            Assert.Equal(805, schd["stime"]);
            DataRow work = Plant.Row("SELECT * FROM workdata WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal(40, work["count"]);
            Assert.Equal(0.4, (double)work["weight"], 6);
            // This equals the schedule sdate that Plant.Job stored, not the date fields of the
            // count line.
            Assert.Equal(new DateTime(2026, 12, 1), work["sdate"]);
        }

        [Fact]
        public void ShiftResetAddsTheCountAndReinitialisesAutosend()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            long sent = Plant.Mark("opto.out");
            long log = Plant.Mark(Plant.Log);
            OptoHandler opto = new OptoHandler();
            opto.OptoPort = Plant.OptoLine();
            try
            {
                Plant.Call(opto, "OptoProcess", CountLine("Z", n, 30));
            }
            finally
            {
                opto.OptoPort.Close();
            }

            Assert.Contains("Z" + n + " ", Plant.Since("opto.out", sent));
            Assert.DoesNotContain("Unknown response from Z cmd", Plant.Since(Plant.Log, log));
            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal("A01", schd["status"]);
            // 100 + 30 = 130 on both counters, and the status stays A01.
            Assert.Equal(130, schd["act_count"]);
            Assert.Equal(130, schd["tot_count"]);
        }

        /// <summary>
        /// Each row gives the starting status, line type and count, then the expected status,
        /// tot_count and act_count. For example, S02 with an A line of 25 moves to S01 and adds 25
        /// to tot_count only, while A01 with X adds it to both counters.
        /// </summary>
        [Theory]
        [InlineData("S01", "A", 0, "S02", 100, 100)]
        [InlineData("S02", "A", 25, "S01", 125, 100)]
        [InlineData("D00", "A", 0, "A01", 100, 100)]
        [InlineData("A01", "X", 25, "A01", 125, 125)]
        [InlineData("D00", "X", 25, "D00", 125, 100)]
        public void CountLinesMoveTheJobStatus(string status, string type, int count, string newStatus, int tot, int act)
        {
            int n = Plant.Unique();
            Plant.Job(n, status, true);
            // No port is set here, so only the database results are checked.
            Plant.Call(new OptoHandler(), "OptoProcess", CountLine(type, n, count));

            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal(newStatus, schd["status"]);
            Assert.Equal(tot, schd["tot_count"]);
            Assert.Equal(act, schd["act_count"]);
        }

        [Fact]
        public void UnknownMachinesAndLinesChangeNothing()
        {
            long log = Plant.Mark(Plant.Log);
            OptoHandler opto = new OptoHandler();
            // An A line for an unknown machine still returns a value, while an F line returns
            // null.
            Assert.NotNull(Plant.Call(opto, "OptoProcess", CountLine("A", 999, 5)));
            Assert.Null(Plant.Call(opto, "OptoProcess", CountLine("F", 999, 5)));
            Plant.Call(opto, "OptoProcess", "A 2612");

            string lines = Plant.Since(Plant.Log, log);
            Assert.Contains("No work center was found for machine M00999", lines);
            Assert.Contains("Unknown response F 261214", lines);
            Assert.Contains("Opto message too short: A 2612", lines);
        }
    }
}
