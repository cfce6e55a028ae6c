/*
 * Checks LinxHandler against the line from Plant.LinxLine. Raw station frames are queued with
 * Plant.Feed under "linx", and what the handler writes is read back from linx.out and the log
 * after a Plant.Mark. LinxReset has to return true before Run is started. Run is stopped from the
 * test thread with RequestStop and then joined, and the port is closed in finally. A theory calls
 * LinxProc.Execute directly with malformed frames.
 */
using System;
using System.Threading;
using NorleRio;
using Xunit;

namespace GarmeZo.Tests
{
    public class LinxTests
    {
        static readonly DateTime At = new DateTime(2026, 12, 14, 9, 0, 0);

        [Fact]
        public void ResetAnswersStationMessagesAndStoredData()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Frames from stations 01-02, 01-03, 01-01 and 01-04 end in ON, OF, MO and ??. The log
            // checks below match the first three to their messages, while ?? only shows up as
            // received.
            Plant.Feed("linx", "0102000000ON");
            Plant.Feed("linx", "0103000000OF");
            Plant.Feed("linx", "0101000000MO");
            Plant.Feed("linx", "0104000000??");
            // An O2 frame queued before the reset is answered during it, which is what the
            // "Offline data done" log line and the LUNCH reply check.
            Plant.Feed("linx", Plant.Frame("O2", "E" + n, At, ""));
            long sent = Plant.Mark("linx.out");
            long log = Plant.Mark(Plant.Log);
            LinxHandler linx = new LinxHandler();
            linx.LinxPort = Plant.LinxLine();
            try
            {
                Assert.True(linx.LinxReset());
            }
            finally
            {
                linx.LinxPort.Close();
            }

            string lines = Plant.Since("linx.out", sent);
            Assert.StartsWith("POLLED. ECHO OFF. LINEFEED OFF.\n", lines);
            // The reset also sends a CLOCK line: fourteen digits followed by one digit from 1 to
            // 7.
            Assert.Matches(@"01-02:CLOCK /\d{14}[1-7]/", lines);
            Assert.Contains("01-02:/YEmp" + n + "% Did you have a pleasant LUNCH?/", lines);
            string logged = Plant.Since(Plant.Log, log);
            Assert.Contains("Station 01-02 now online", logged);
            Assert.Contains("Station 01-03 went offline", logged);
            Assert.Contains("Master Station 01-01 starting up", logged);
            Assert.Contains("RECV - 0104000000??", logged);
            Assert.Contains("Offline data done", logged);
        }

        [Fact]
        public void RunPollsFramesAndSendsTheirDownloads()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            Plant.Sql("INSERT INTO empmsgs (sent_from, sent_date, sent_to, message) VALUES (@p0, @p1, @p2, @p3)", "0000", At, "E" + n, "Shift meeting at ten");
            long sent = Plant.Mark("linx.out");
            LinxHandler linx = new LinxHandler();
            linx.LinxPort = Plant.LinxLine();
            try
            {
                Assert.True(linx.LinxReset());
                Thread t = new Thread(linx.Run);
                t.Start();
                Plant.Feed("linx", Plant.Frame("11", "E" + n, At, ""));
                // Polls up to 100 times at 100 ms intervals until a line marked /@ appears, the
                // marker that ends a download, and then stops the loop.
                for (int i = 0; i < 100 && !Plant.Since("linx.out", sent).Contains("/@"); i++)
                    Thread.Sleep(100);
                linx.RequestStop();
                t.Join();
            }
            finally
            {
                linx.LinxPort.Close();
            }

            string lines = Plant.Since("linx.out", sent);
            Assert.Contains("01-02:/YEmp" + n + "% Message function executed./", lines);
            Assert.Contains("01-02:/2New Messages for Emp" + n + " Tester:%0D%0D/", lines);
            Assert.Contains("01-02:/@%09<Shift meeting at ten>%0D%0D/", lines);
        }

        [Theory]
        [InlineData("0102000000-I19999 261214 0900 ", "01-02:/EWho is <9999>?% Employee not in Database!/\r")]
        [InlineData("0102000000-91{0} 261214 0900 ", "01-02:/EInvalid Function <9>% Data Ignored./\r")]
        [InlineData("0102000000-I1{0} 2612", "01-02://\r")]
        public void BadRequestsAreAnsweredWithAnError(string frame, string reply)
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // The frame's {0} is filled with the seeded employee id; a frame cut off inside its
            // date field gets an empty reply body.
            Assert.Equal(reply, Plant.Proc(null).Execute(string.Format(frame, "E" + n), new TList<string>()));
        }
    }
}
