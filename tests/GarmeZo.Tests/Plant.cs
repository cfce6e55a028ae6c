using System;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
using CommLibrary;
using NorleRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarmeZo.Tests
{
    /// <summary>
    /// What the tests share: the database behind MainConn (rows go in through parameters), the
    /// device stand-ins' feed and sent files in GARMEZO_RUN (the working folder, where COM16 and
    /// COM20 are), the service's log and symix.dat.
    /// </summary>
    static class Plant
    {
        static int next = 0;

        static Plant()
        {
            string run = Environment.GetEnvironmentVariable("GARMEZO_RUN");
            if (!string.IsNullOrEmpty(run))
                Environment.CurrentDirectory = run;
            if (Convert.ToInt32(Scalar("SELECT COUNT(*) FROM opto")) == 0)
            {
                Sql("INSERT INTO opto (program) VALUES (@p0), (@p0), (@p0)", "GREENING");
                Sql("INSERT INTO shifts (shift, stime, etime) VALUES (@p0, @p1, @p2)", "01", 700, 1530);
            }
        }

        /// <summary>
        /// A number of three digits that no other test has used: machines, work centers and
        /// employees are named after it so that each test has rows of its own.
        /// </summary>
        public static int Unique()
        {
            return 100 + Interlocked.Increment(ref next);
        }

        static SqlCommand Command(SqlConnection c, string sql, object[] values)
        {
            SqlCommand cmd = new SqlCommand(sql, c);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }
        static SqlConnection Open()
        {
            SqlConnection c = new SqlConnection(ConfigurationManager.ConnectionStrings["MainConn"].ConnectionString);
            c.Open();
            return c;
        }
        public static void Sql(string sql, params object[] values)
        {
            using (SqlConnection c = Open())
                Command(c, sql, values).ExecuteNonQuery();
        }
        public static object Scalar(string sql, params object[] values)
        {
            using (SqlConnection c = Open())
                return Command(c, sql, values).ExecuteScalar();
        }
        public static DataRow Row(string sql, params object[] values)
        {
            DataTable dt = new DataTable();
            using (SqlConnection c = Open())
                new SqlDataAdapter(Command(c, sql, values)).Fill(dt);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// An employee, a work center on machine M00&lt;n&gt; (group G&lt;n&gt;) with job
        /// &lt;n&gt;-10 in the given status, mounted when mounted is set.
        /// </summary>
        public static void Job(int n, string status, bool mounted)
        {
            Sql("INSERT INTO employee (emp_id, first_name, last_name, date, shift, workcenter, stime, etime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                "E" + n, "Emp" + n, "Tester", new DateTime(2026, 1, 1), "01", "WC0" + n, 700, 1530);
            Sql("INSERT INTO workcntr (workcenter, group_name, machine, descript, mfg_root, mfg_proc, direct, conversion, shiftstart, shiftlen) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                "WC0" + n, "G" + n, "M00" + n, "Drawer " + n, mounted ? "00000" + n : "        ", mounted ? "10" : "  ", true, 2.5, 600, 800);
            Sql("INSERT INTO workschd (workcenter, priority, mfg_root, mfg_proc, strand, diameter, qty_tot, comments, sdate, stime, status, reason, act_count, tot_count, count) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p12, @p13)",
                "WC0" + n, 1, "00000" + n, "10", 4.0, 0.25, 1000.0, "", new DateTime(2026, 12, 1), 600, status, "Start", 100, 0);
            Sql("INSERT INTO jobe (mfg_root, qty_order, heat, ctry_orig, item) VALUES (@p0, @p1, @p2, @p3, @p4)", "00000" + n, 1500.0, "H1", "USA", "WIRE");
        }

        /// <summary>
        /// A terminal frame from station 01-02: the function (type and subtype), the employee, the
        /// time, then the function's own fields.
        /// </summary>
        public static string Frame(string function, string emp, DateTime at, string fields)
        {
            return string.Format("0102000000-{0}{1} {2:yyMMdd HHmm} {3}", function, emp, at, fields);
        }

        public static LinxProc Proc(OptoHandler opto)
        {
            LinxProc proc = new LinxProc();
            proc.Connection = new SqlConn("MainConn");
            proc.optoHandler = opto;
            return proc;
        }

        public static OptoSerial OptoLine()
        {
            OptoSerial opto = new OptoSerial(new Container());
            Assert.True(opto.Open(Properties.Settings.Default.OptoPort), opto.LastError);
            return opto;
        }
        public static LinxSerial LinxLine()
        {
            LinxSerial linx = new LinxSerial(new Container());
            Assert.True(linx.Open(Properties.Settings.Default.LinxPort), linx.LastError);
            return linx;
        }

        /// <summary>
        /// Plays the Opto thread's part for a push command (ProcPush on its run loop) until
        /// disposed, so that a terminal function's count request reaches the controller bank.
        /// </summary>
        public static IDisposable Pump(OptoHandler opto)
        {
            MethodInfo push = typeof(OptoHandler).GetMethod("ProcPush", BindingFlags.NonPublic | BindingFlags.Instance);
            bool[] stop = { false };
            Thread t = new Thread(() => { while (!stop[0]) { push.Invoke(opto, null); Thread.Sleep(10); } });
            t.Start();
            return new Stopper(() => { stop[0] = true; t.Join(); });
        }
        class Stopper : IDisposable
        {
            Action a;
            public Stopper(Action a) { this.a = a; }
            public void Dispose() { a(); }
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static void Feed(string device, string line)
        {
            File.AppendAllText(device + ".in", line + "\n");
        }
        public static long Mark(string file)
        {
            return File.Exists(file) ? new FileInfo(file).Length : 0;
        }
        /// <summary>
        /// What was appended to a file since the mark: a device's sent lines, the log, symix.dat.
        /// </summary>
        public static string Since(string file, long mark)
        {
            using (FileStream f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = mark;
                return new StreamReader(f).ReadToEnd();
            }
        }
        public static string Log { get { return Path.Combine(MessLog.ApplicationPath(), "GarmeZo.log"); } }
        public static string SymixDat { get { return Path.Combine(MessLog.ApplicationPath(), "symix.dat"); } }
    }
}
