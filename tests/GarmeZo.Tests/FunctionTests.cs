/*
 * Runs each terminal function code through LinxProc.Execute using a frame from Plant.Frame. Each
 * test then checks the one-line reply and what the call left behind: rows read back with Plant.Row
 * and Plant.Scalar, lines appended to the SYMIX data file after a Plant.Mark position, and the
 * download list for multi-line answers. Every test takes a fresh number from Plant.Unique and
 * seeds with Plant.Job, and the queries filter on the ids built from it (E{n}, WC0{n}, G{n},
 * 00000{n}). Functions that read machine counts go through Pumped, which gives the processor an
 * OptoHandler fed from what Plant.Feed queued under "opto".
 */
using System;
using System.Data;
using NorleRio;
using Xunit;

namespace GarmeZo.Tests
{
    /// <summary>
    /// The terminal functions, each a frame through LinxProc.Execute as LinxHandler hands it on.
    /// </summary>
    public class FunctionTests
    {
        /// <summary>
        /// A fixed instant passed in every frame, so stored dates, stime values and the time fields
        /// of SYMIX lines can be compared exactly rather than against the wall clock.
        /// </summary>
        static readonly DateTime At = new DateTime(2026, 12, 14, 9, 0, 0);

        /// <summary>
        /// Builds one frame for the function, employee id, time and fixed-width fields, and runs it
        /// on a processor with no Opto handler; only the first reply line is returned, and any
        /// further lines are added to download.
        /// </summary>
        static string Execute(string function, string emp, DateTime at, string fields, TList<string> download)
        {
            return Plant.Proc(null).Execute(Plant.Frame(function, emp, at, fields), download);
        }
        /// <summary>
        /// Shorthand for employee E{n} at At, with a throwaway download list, for tests that check
        /// only the reply.
        /// </summary>
        static string Execute(string function, int n, string fields)
        {
            return Execute(function, "E" + n, At, fields, new TList<string>());
        }
        /// <summary>
        /// A function that asks the controller bank for counts, with the Opto side in place.
        /// </summary>
        static string Pumped(string function, int n, string fields, TList<string> download)
        {
            // The handler reads counts from the line Plant.OptoLine gives, and the finally block
            // closes that port even when Execute throws.
            OptoHandler opto = new OptoHandler();
            opto.OptoPort = Plant.OptoLine();
            try
            {
                // By the using and finally order, the Pump object is disposed as soon as Execute
                // returns, before the port is closed.
                using (Plant.Pump(opto))
                    return Plant.Proc(opto).Execute(Plant.Frame(function, "E" + n, At, fields), download);
            }
            finally
            {
                opto.OptoPort.Close();
            }
        }

        [Fact]
        public void SignInRecordsTheShiftAndWritesTheTimeEvent()
        {
            // In the I1 fields, "****" keeps the shift's own start time (700 below), while 1600
            // replaces its end time.
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Remembers the SYMIX file's current end, so only the lines this call appends are
            // compared.
            long symix = Plant.Mark(Plant.SymixDat);

            Assert.Equal("01-02:/YEmp" + n + "% Hi, how are you today?/\r", Execute("I1", n, "01 **** 1600 DPT WC0" + n));

            DataRow emp = Plant.Row("SELECT * FROM employee WHERE emp_id = @p0", "E" + n);
            Assert.Equal(At, emp["date"]);
            // The employee row records the group G{n}, while the schedule row checks the work
            // center WC0{n} that was typed in the frame.
            Assert.Equal("G" + n, emp["workcenter"]);
            Assert.Equal(700, emp["stime"]);
            Assert.Equal(1600, emp["etime"]);
            Assert.Equal(true, emp["direct"]);
            DataRow data = Plant.Row("SELECT * FROM data WHERE emp_id = @p0", "E" + n);
            Assert.Equal("G" + n, data["workcenter"]);
            Assert.Equal(At, data["date"]);
            Assert.Equal("WC0" + n, Plant.Scalar("SELECT workcenter FROM schedule WHERE emp_id = @p0", "E" + n));
            // Two SYMIX records are expected, AAT with code 1 and AAJ with code 6 carrying the DPT
            // field, both stamped with At; carriage returns are stripped so the comparison holds
            // whatever line ending the writer uses.
            Assert.Equal(string.Format("\"AAT\" \"E{0}\" \"1\" \"121426\" \"090000\"\n\"AAJ\" \"E{0}\" \"6\" \"121426\" \"090000\" \"DPT\"\n", n),
                Plant.Since(Plant.SymixDat, symix).Replace("\r", ""));
        }

        [Fact]
        public void SignInRefusesWhatItCannotRecord()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Shift 99 and work center XX0000 are each refused by name before anything is
            // recorded.
            Assert.Equal("01-02:/EShift <99> is not valid!% You must specify a valid shift code./\r", Execute("I1", n, "99 **** **** DPT WC0" + n));
            Assert.Equal("01-02:/EWork Center <XX0000> is not valid!/\r", Execute("I1", n, "01 **** **** DPT XX0000"));
            // I2 is refused while the employee has no current sign-in.
            Assert.Equal("01-02:/EYou are not signed in!/\r", Execute("I2", n, ""));
            // With the stored date moved two hours before At, the employee counts as signed in, so
            // I2 now answers with the lunch reply.
            Plant.Sql("UPDATE employee SET date = @p0 WHERE emp_id = @p1", At.AddHours(-2), "E" + n);
            Assert.Equal("01-02:/YEmp" + n + "% Have a nice LUNCH!/\r", Execute("I2", n, ""));
            Assert.Equal("01-02:/YEmp" + n + "% Hi, how are you today?/\r", Execute("I4", n, "01 **** **** WC0" + n));
            // I4 writes a data row with shift MI whose times, 700 and 1530, come from the shift
            // because both time fields were "****".
            DataRow manual = Plant.Row("SELECT * FROM data WHERE emp_id = @p0 AND shift = @p1", "E" + n, "MI");
            Assert.Equal(700, manual["stime"]);
            Assert.Equal(1530, manual["etime"]);
            // With the stored date later than At, I4 refuses with "already signed in".
            Plant.Sql("UPDATE employee SET date = @p0 WHERE emp_id = @p1", At.AddHours(8), "E" + n);
            Assert.Equal("01-02:/EYou are already signed in!/\r", Execute("I4", n, "01 **** **** WC0" + n));
        }

        [Fact]
        public void SignOutClosesTheOpenDataRow()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            DateTime signedIn = At.AddHours(-2);
            Plant.Sql("UPDATE employee SET date = @p0 WHERE emp_id = @p1", signedIn, "E" + n);
            // The employee date alone is not enough: with no open data row, O1 answers "did not
            // sign in".
            Assert.Equal("01-02:/EIt seems you did not sign in!?!/\r", Execute("O1", n, "   "));
            Plant.Sql("INSERT INTO data (emp_id, date, shift, workcenter, stime, etime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", "E" + n, signedIn, "01", "G" + n, 700, 1530);
            long symix = Plant.Mark(Plant.SymixDat);

            Assert.Equal("01-02:/YEmp" + n + "% Bye, hope to see you soon./\r", Execute("O1", n, "DPT"));

            // Only a change from the inserted 1530 is asserted; the exact end time is not checked.
            Assert.NotEqual(1530, Plant.Scalar("SELECT etime FROM data WHERE emp_id = @p0", "E" + n));
            // Sign-out writes AAT with code 2 and AAJ with code 7, carrying DPT.
            Assert.Equal(string.Format("\"AAT\" \"E{0}\" \"2\" \"121426\" \"090000\"\n\"AAJ\" \"E{0}\" \"7\" \"121426\" \"090000\" \"DPT\"\n", n),
                Plant.Since(Plant.SymixDat, symix).Replace("\r", ""));
            // With the last date a day old, O1 with blank fields answers with a plain "signed out"
            // reply instead of closing a row.
            Plant.Sql("UPDATE employee SET date = @p0 WHERE emp_id = @p1", At.AddDays(-1), "E" + n);
            Assert.Equal("01-02:/YEmp" + n + "% You are signed out!/\r", Execute("O1", n, "   "));
        }

        [Fact]
        public void MessagesAreSentAndShownOnce()
        {
            int from = Plant.Unique(), to = Plant.Unique();
            Plant.Job(from, "A01", true);
            Plant.Job(to, "A01", true);
            // Function 13 fields are the target employee id, a space and the message padded to 35
            // characters; an unknown id such as E000 is refused.
            Assert.Equal("01-02:/YEmp" + from + "% Message function executed./\r", Execute("13", from, "E" + to + " " + "Check the 2/3 spool".PadRight(35)));
            Assert.Equal("01-02:/EEmployee ID <E000> does not exist./\r", Execute("13", from, "E000 " + new string('x', 35)));

            TList<string> download = new TList<string>();
            // Function 11 fills download with three lines: a header, a FROM line and the text. The
            // slash in "2/3" comes back as a backslash, as the date separators do.
            Execute("11", "E" + to, At, "", download);
            Assert.Equal(3, download.Count);
            Assert.Equal("01-02:/2New Messages for Emp" + to + " Tester:%0D%0D/", download[0]);
            Assert.StartsWith("01-02:/FROM:E" + from + " Emp" + from + " Tester DATE:12\\14\\26 TIME:09:00", download[1]);
            Assert.Equal("01-02:/@%09<Check the 2\\3 spool>%0D%0D/", download[2]);
            // Showing a message stamps read_date with the frame time, so a second 11 answers "No
            // New Messages." while 12 still lists it.
            Assert.Equal(At, Plant.Scalar("SELECT read_date FROM empmsgs WHERE sent_to = @p0", "E" + to));
            download.Clear();
            Execute("11", "E" + to, At, "", download);
            Assert.Equal("01-02:/@%09No New Messages.%0D/", download[1]);
            download.Clear();
            Execute("12", "E" + to, At, "", download);
            Assert.StartsWith("01-02:/FROM:E" + from + " Emp" + from + " Tester DATE:12\\14\\26 TIME:09:00", download[1]);
            Assert.Equal("01-02:/@%09<Check the 2\\3 spool>%0D%0D/", download[2]);

            // Function 14 sends the text to every employee, so one empmsgs row per employee row is
            // expected; the count is taken first because other tests' employees share the table.
            int employees = Convert.ToInt32(Plant.Scalar("SELECT COUNT(*) FROM employee"));
            Execute("14", from, "Plant closes at noon".PadRight(35));
            Assert.Equal(employees, Plant.Scalar("SELECT COUNT(*) FROM empmsgs WHERE RTRIM(message) = @p0", "Plant closes at noon"));
        }

        [Fact]
        public void ScheduleShowsTheMainWorkCenterAndItsJob()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            Plant.Sql("UPDATE employee SET date = @p0 WHERE emp_id = @p1", At.AddHours(-2), "E" + n);
            TList<string> download = new TList<string>();
            // The signed-in employee gets the reply line, and download carries the shift heading
            // and the MAIN line for work center WC0{n}, MO 00000{n}.10, status A01 and machine
            // drawer.
            Assert.Equal("01-02:/YEmp" + n + "% Schedule function executed./\r", Execute("21", "E" + n, At, "", download));
            Assert.Equal("01-02:/Date:12\\14\\26%09%09Shift:01%09Start:07:00%09Finish:15:30%0D%0D/", download[1]);
            Assert.Equal(string.Format("01-02:/@MAIN:%09Work Center:WC0{0}%09MO:00000{0}.10 A01%09M00{0} Drawer {0}%0D/", n), download[2]);

            download.Clear();
            // A day later no schedule matches, and the line after the heading reports none.
            Execute("21", "E" + n, At.AddDays(1), "", download);
            Assert.Equal("01-02:/@%09No schedule found.%0D/", download[1]);
        }

        [Fact]
        public void MachineScheduleTakesTheMountedJobsCount()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Queues a count of 20 for machine M{n}, which the Opto side reads during function 31.
            Plant.Feed("opto", "M" + n + " 20");
            TList<string> download = new TList<string>();
            Assert.Equal("01-02:/YEmp" + n + "% Machine schedule function executed./\r", Pumped("31", n, "WC0" + n, download));

            Assert.Equal(string.Format("01-02:/%09Current Job:00000{0}   Process:10%0D%0D/", n), download[1]);
            Assert.Equal(string.Format("01-02:/@  1  00000{0}.10     1000       1   0.2500    Start                    A01%0D/", n), download[3]);
            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            // Counts of 20, 15 and 10 in these tests give totals of 120, 115 and 110, so the count
            // read is added to a starting total of 100 in both tot_count and act_count.
            Assert.Equal(120, schd["tot_count"]);
            Assert.Equal(120, schd["act_count"]);
            Assert.Equal(20, Plant.Scalar("SELECT count FROM workdata WHERE workcenter = @p0", "WC0" + n));
        }

        /// <summary>
        /// Fixed-width fields for functions 41 and 46: work center, a space, the MO root followed
        /// by four spaces, then the process number.
        /// </summary>
        static string JobFields(int n, string proc)
        {
            return string.Format("WC0{0} 00000{0}    {1}", n, proc);
        }

        [Fact]
        public void StartingAJobEndsTheMountedOne()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            // Adds a second schedule row for process 20 (priority 2, status W00, zero counts)
            // beside the mounted process 10.
            Plant.Sql("INSERT INTO workschd (workcenter, priority, mfg_root, mfg_proc, strand, status, act_count, tot_count, count) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p6, @p6)", "WC0" + n, 2, "00000" + n, "20", 4.0, "W00", 0);
            Plant.Feed("opto", "M" + n + " 15");
            long symix = Plant.Mark(Plant.SymixDat);
            // Starting process 20 on a work center that has process 10 mounted first closes the
            // old row with the 15 counted.
            Assert.Equal(string.Format("01-02:/YEmp{0}MO <00000{0} 20>% On Drawer {0}./\r", n), Pumped("41", n, JobFields(n, "20"), new TList<string>()));

            DataRow old = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0 AND mfg_proc = @p1", "WC0" + n, "10");
            Assert.Equal("C02", old["status"]);
            Assert.Equal(115, old["tot_count"]);
            // The closed row keeps status C02 and total 115, and its sdate is set to null.
            Assert.Equal(DBNull.Value, old["sdate"]);
            DataRow now = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0 AND mfg_proc = @p1", "WC0" + n, "20");
            Assert.Equal("S01", now["status"]);
            // The new row gets status S01, and its stime 900 comes from At's hour and minute.
            Assert.Equal(900, now["stime"]);
            Assert.Equal("20", Plant.Scalar("SELECT mfg_proc FROM workcntr WHERE workcenter = @p0", "WC0" + n));
            Assert.Equal(15, Plant.Scalar("SELECT count FROM workdata WHERE workcenter = @p0 AND status = @p1", "WC0" + n, "C02"));
            string[] lines = Plant.Since(Plant.SymixDat, symix).Replace("\r", "").Trim().Split('\n');
            Assert.Equal(2, lines.Length);
            // Two AAJ lines are written. Only the first, which carries a date and time other than
            // At, is compared in full; the second only has to start with At's values.
            Assert.Equal(string.Format("\"AAJ\" \"0{0}WC\" \"3\" \"120126\" \"060000\" \"{0}-000\" 010", n), lines[0]);
            Assert.StartsWith(string.Format("\"AAJ\" \"0{0}WC\" \"3\" \"121426\" \"090000\"", n), lines[1]);
        }

        [Fact]
        public void StartingAJobOfTheGroupCopiesItsSchedule()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", false);
            // Moving the job's schedule to the group G{n} leaves work center WC0{n} with no
            // schedule row of its own.
            Plant.Sql("UPDATE workschd SET workcenter = @p0 WHERE workcenter = @p1", "G" + n, "WC0" + n);
            // Process 30 is found neither on the work center nor through its group, so it is
            // refused without the Opto side.
            Assert.Equal(string.Format("01-02:/EMO <00000{0} 30>% Not scheduled on WC0{0}./\r", n), Execute("41", n, JobFields(n, "30")));

            // Process 10 is found through the group and copied onto WC0{n} as priority 999, status
            // S01, keeping its diameter.
            Assert.Equal(string.Format("01-02:/YEmp{0}MO <00000{0} 10>% On Drawer {0}./\r", n), Pumped("41", n, JobFields(n, "10"), new TList<string>()));
            DataRow copy = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal(999, copy["priority"]);
            Assert.Equal("S01", copy["status"]);
            Assert.Equal(0.25, copy["diameter"]);
        }

        [Fact]
        public void StatusChangesFollowTheSetupState()
        {
            int n = Plant.Unique();
            Plant.Job(n, "S02", true);
            Plant.Sql("INSERT INTO reasons (code, reason) VALUES (@p0, @p1)", "D05", "Die change");
            string fields = "WC0" + n + " 05";
            // Function 42 with reason code 05 moves a job in S02 to A01, and repeating it leaves
            // A01 unchanged.
            Assert.StartsWith("01-02:/Y", Execute("42", n, fields));
            Assert.Equal("A01", Plant.Scalar("SELECT status FROM workschd WHERE workcenter = @p0", "WC0" + n));

            Execute("42", n, fields);
            Assert.Equal("A01", Plant.Scalar("SELECT status FROM workschd WHERE workcenter = @p0", "WC0" + n));

            // From S01 the same call prefixes the code with D, giving D05, and copies that code's
            // text from the reasons table into reason.
            Plant.Sql("UPDATE workschd SET status = @p0 WHERE workcenter = @p1", "S01", "WC0" + n);
            Execute("42", n, fields);
            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal("D05", schd["status"]);
            Assert.Equal("Die change", schd["reason"]);
        }

        [Fact]
        public void CompletingAJobFreesTheWorkCenter()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", true);
            Plant.Feed("opto", "M" + n + " 10");
            // Completing counts the 10 fed (total 110), marks the row C01 and blanks the work
            // center's mfg_root; the value is trimmed before comparing.
            Assert.Equal(string.Format("01-02:/YEmp{0}MO <00000{0} 10>% Completed on Drawer {0}/\r", n), Pumped("45", n, "WC0" + n, new TList<string>()));

            DataRow schd = Plant.Row("SELECT * FROM workschd WHERE workcenter = @p0", "WC0" + n);
            Assert.Equal("C01", schd["status"]);
            Assert.Equal(110, schd["tot_count"]);
            Assert.Equal(110, schd["act_count"]);
            Assert.Equal("", ((string)Plant.Scalar("SELECT mfg_root FROM workcntr WHERE workcenter = @p0", "WC0" + n)).Trim());
            // Once the MO is removed, a second 45 on that work center is refused.
            Assert.Equal(string.Format("01-02:/EWork Center <WC0{0}>% has not been assigned an MO./\r", n), Execute("45", n, "WC0" + n));
        }

        [Fact]
        public void EndingAJobReportsTheCompletion()
        {
            int n = Plant.Unique();
            Plant.Job(n, "D00", true);
            long symix = Plant.Mark(Plant.SymixDat);
            // After the job fields come a quantity right-aligned in 11 characters and two
            // 10-character fields, RACK 7 and LOT42, which reappear in the last SYMIX line.
            Assert.Equal(string.Format("01-02:/YEmp{0}MO <00000{0} 10>% Ended on Drawer {0}/\r", n),
                Pumped("46", n, JobFields(n, "10") + "0".PadLeft(11) + "RACK 7".PadRight(10) + "LOT42".PadRight(10), new TList<string>()));

            Assert.Equal("E01", Plant.Scalar("SELECT status FROM workschd WHERE workcenter = @p0", "WC0" + n));
            string[] lines = Plant.Since(Plant.SymixDat, symix).Replace("\r", "").Trim().Split('\n');
            // Four SYMIX lines are expected; only the last, which carries the two typed fields, is
            // compared.
            Assert.Equal(4, lines.Length);
            Assert.Equal(string.Format("\"AAJ\" \"0{0}WC\" \"3\" \"121426\" \"090000\" \"{0}-000\" 010 \"Y\" \"RACK 7\" \"LOT42\" \"0.001\" 0.000", n), lines[3]);
        }

        [Fact]
        public void MoInfoShowsTheRoutingAroundTheStep()
        {
            int n = Plant.Unique();
            Plant.Job(n, "A01", false);
            // Routing rows for steps 05, 10, 20 and 30 on the same work center, each with text
            // "Step" plus its number.
            foreach (string proc in new[] { "05", "10", "20", "30" })
                Plant.Sql("INSERT INTO routee (mfg_root, mfg_proc, workcenter, qty_in, qty_out, qty_done, rtext1) VALUES (@p0, @p1, @p2, @p3, @p3, @p3, @p4)",
                    "00000" + n, proc, "WC0" + n, 0.0, "Step " + proc);
            TList<string> download = new TList<string>();
            Assert.Equal("01-02:/YEmp" + n + "% F7 MO info request executed./\r", Execute("71", "E" + n, At, "00000" + n + "    10", download));

            Assert.Equal(string.Format("01-02:/5 Job: 00000{0}      Qty: 1,500.000      Heat: H1          %0D%0A/", n), download[0]);
            Assert.Equal("01-02:/ Operation No: 10    WC: WC0" + n + "%0D%0A/", download[2]);
            Assert.Equal("01-02:/ Step 10%0D/", download[3]);
            // The listing for step 10 includes step 05 with totals and step 10 as scheduled. Its
            // last line, marked by @ after the slash, is step 20, so step 30 is left out.
            Assert.Contains(download, l => l.StartsWith("01-02:/05 WC0" + n + "%09%09 Total:"));
            Assert.Contains("01-02:/10 WC0" + n + " 1000 -<Scheduled>-  1 A01 Start%0D/", download);
            Assert.StartsWith("01-02:/@20 WC0" + n, download[download.Count - 1]);
            Assert.DoesNotContain(download, l => l.Contains("30 WC0"));

            // An MO with no data is refused; download is reused unchecked because only the reply
            // is compared.
            Assert.Equal("01-02:/EMO <99999999 10>% No data found./\r", Execute("61", "E" + n, At, "99999999    10", download));
        }
    }
}
