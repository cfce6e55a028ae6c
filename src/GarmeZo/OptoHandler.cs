using System;
using System.Linq;
using System.Data.SqlClient;
using System.Threading;

using CommLibrary;


namespace GarmeZo
{
    class OptoHandler
    {
        const string DATE_TIME_STR = "yyyy-MM-dd HH:mm:ss";
        const string DATE_STR = "yyyy-MM-dd";
        const string FOX_DATE_STR = "MM/dd/yy";
        const string CDATE_FMT = "MMddyy";
        private NorleRio.SqlConn mConn = new NorleRio.SqlConn("MainConn");
        private volatile bool m_ShutDownFlag;
        private OptoSerial optoSerial;
        private LinxSerial linxSerial;
        public OptoSerial OptoPort {
            get { return optoSerial; }
            set {optoSerial = value; }
        }

        public LinxSerial LinxPort
        {
            get { return linxSerial; }
            set { linxSerial = value; }
        }

        private int m_opto_lc;

        private ManualResetEvent m_pushEvent = new ManualResetEvent(false);
        private volatile string m_pushCommand = string.Empty;
        private CountData m_pushResponse;

        private Thread m_LinxThread;
        private LinxHandler m_LinxHandler;

        private int resetId;   // used for resetting autosend one machine per OPTO poll

        public void RequestStop()
        {
            m_ShutDownFlag = true;
        }

        // Parses a response from the opto/fox controllers.
        // This will return a CountData object upon valid data parsing.
        // Returns null on an error.
        // The OptoHANDLER will periodically poll the controllers to get the current data of each device attached.
        // Thi si the format of that data:
        // Type   StDt  StTm  EdDt  EdTm  LC  Machine  Count
        // A 051409 1918 051409 1918 008 062079
        // D 073011 0101 081211 1055 014 001666
        // F 081011 1048 081011 1048 004 000000
        // C 042710 1633 042710 1634 005 000019
        // X 042710 1634 042710 1634 011 000001 <-- PushCommand function sets the X type.

        private CountData ParseCountData(string msg)
        {
            CountData data = null;

            if (msg.StartsWith("A ") || msg.StartsWith("D ") || msg.StartsWith("X ") || msg.StartsWith("Z "))
            {
                data = new CountData();
                try
                {
                    if (msg.Length > 31)
                    {
                        data.Type = msg.Substring(0, 1);
                        data.StartDate = NorleRio.MyConvert.ParseDate(msg.Substring(2, 6));
                        data.StartTime = NorleRio.MyConvert.HrMin(msg.Substring(9, 4));
                        data.EndDate = NorleRio.MyConvert.ParseDate(msg.Substring(14, 6));
                        data.EndTime = NorleRio.MyConvert.HrMin(msg.Substring(21, 4));
                        int ln = NorleRio.MyConvert.ToInt32(msg.Substring(26, 3).Trim());
                        data.Machine = string.Format("M00{0}", ln.ToString().PadLeft(3,'0'));
                        data.Count = NorleRio.MyConvert.ToInt32(msg.Substring(31));

                        Global.messLog.Flush(string.Format("Opto data: type {0} sdate {1} {2} edate {3} {4} m {5} c {6}",
                            data.Type, data.StartDate, data.StartTime, data.EndDate, data.EndTime, data.Machine, data.Count));
                    }
                    else
                    {
                        Global.messLog.Flush("Opto message too short: {0}", msg);
                        data = null;
                    }
                }
                catch (Exception ex)
                {
                    Global.messLog.Flush("Bad opto response: {0}", ex.Message);
                    return null;
                }
            }

            return data;
        }


        // Checks the End Date/time (the date/time of the data values returned) is greater than the current sdate/stime.
        // If the ED/ET is less than SD/ST, then update the sd/st to match the et.
        // This prevents bogus data from counting in the wrong reporting period.

        private void CheckOETime(NorleRio.SqlStmt stmt, CountData cdata)
        {
            if ( cdata.EndDate < stmt.dtfetch("sdate") ||
                (cdata.EndDate == stmt.dtfetch("sdate") && cdata.EndTime < stmt.ifetch("stime")) )
            {
                cdata.EndDate = stmt.dtfetch("sdate");
                cdata.EndTime = stmt.ifetch("stime");
            }
        }

        // This processes messages from the GUI/Linx that re-sets/re-starts the Opto boards.
        // Returns a response back to the GUI if successful, or not.

        public CountData PushCommand(string cmd)
        {
            m_pushResponse = null;
            m_pushEvent.Reset();
            m_pushCommand = cmd;

            m_pushEvent.WaitOne(5000);
            return m_pushResponse;
        }

        // Adds the data to the Workdata table.
        // Basically stores ALL up to date information coming from the OPTO counters

        private void AddWorkData(CountData cdata, NorleRio.SqlStmt stmtSchd, NorleRio.SqlStmt stmtCntr)
        {
            if (cdata.Count > 0)
            {
                NorleRio.SqlHelper helper = new NorleRio.SqlHelper(NorleRio.SqlHelper.dbType.SqlServer);
                NorleRio.SqlStmt stmt = new NorleRio.SqlStmt(mConn);

                helper.Clear();
                helper.Add("workcenter", stmtCntr.fetch("workcenter"));
                helper.Add("mfg_root", stmtCntr.fetch("mfg_root"));
                helper.Add("mfg_proc", stmtCntr.fetch("mfg_proc"));
                helper.Add("sdate", stmtSchd.dtfetch("sdate").Date);		// the schedule sdate!
                helper.Add("stime", stmtSchd.ifetch("stime"));
                helper.Add("edate", cdata.EndDate);
                helper.Add("etime", cdata.EndTime);
                helper.Add("status", stmtSchd.fetch("status"));
                helper.Add("count", cdata.Count);
                double weight = NorleRio.MyConvert.CalcWeight(cdata.Count, stmtCntr, stmtSchd);
                helper.Add("weight", weight);
                helper.Add("reason", stmtSchd.fetch("reason"));
                string upd = helper.BuildInsert("INSERT INTO workdata");
                Global.messLog.Flush(upd);
                stmt.DoSQL(upd);

                stmt.Close();
            }
        }

        // Processes the messages coming from the local OPTO controllers.
        // Types of messages that can come back
        // Type   StDt  StTm  EdDt  EdTm  LC  Machine  Count
        // A 051409 1918 051409 1918 008 062079   (activation)
        // D 073011 0101 081211 1055 014 001666   (deactivation)
        // F 081011 1048 081011 1048 004 000000   (fault)
        // C 042710 1633 042710 1634 005 000019   (count)
        // X 042710 1634 042710 1634 011 000001 <-- PushCommand function sets the X type.
        // Z 042710 1634 042710 1634 011 003800 <-- resetShift function sets the Z type.

        private CountData OptoProcess(string msg)
        {
            CountData cdata = ParseCountData(msg);
            if (cdata != null)
            {
                NorleRio.SqlHelper helper = new NorleRio.SqlHelper(NorleRio.SqlHelper.dbType.SqlServer);
                NorleRio.SqlStmt stmtCntr = new NorleRio.SqlStmt(mConn);
                NorleRio.SqlStmt stmtSchd = new NorleRio.SqlStmt(mConn);
                NorleRio.SqlStmt updSchd = new NorleRio.SqlStmt(mConn);

                if (stmtCntr.DoSQL(string.Format("SELECT * FROM workcntr WHERE machine = '{0}'", cdata.Machine)))
                {
                    if (stmtSchd.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}' and status <> '-'",
                                                      stmtCntr.fetch("workcenter").Replace("'", "''"), stmtCntr.fetch("mfg_root").Replace("'", "''"), stmtCntr.fetch("mfg_proc").Replace("'", "''"))))
                    {
                        CheckOETime(stmtSchd, cdata);
                        AddWorkData(cdata, stmtSchd, stmtCntr);

                        // Processes the X command if one is received (push button X is pressed.)
                        // The X command sets the total count to a new value.
                        // During this process, set the total count and the actual count to the same value.
                        // To do that, the data coming back from X has to be added to either the total count (when the MO is sdt to RUN)
                        // OR to the act_count (when the MO is NOT in the RUN mode.)

                        // message comes back from OPTO as:  X 042710 1634 042710 1634 011 000001
                        // X command is sent to OPTO board attached to machine with: PushCommand() fcn.
                        // Decoding:  Type   StDt  StTm  EdDt  EdTm  LC  Machine  Count

                        int act; string cur_status;

                        if (cdata.Type == "X")
                        {
                            act = stmtSchd.ifetch("act_count");
                            cur_status = stmtSchd.fetch("status");
                            if (cur_status.StartsWith("A"))   // if the machine is in the RUN mode
                                act += cdata.Count;           // save the partial count data in the actual data counter.

                            string upd = string.Format("UPDATE workschd SET tot_count = tot_count + {0}, act_count = {1}, count = count + {0} WHERE id = {2}",
                                cdata.Count, act, stmtSchd.ifetch("id"));
                            Global.messLog.Flush(upd);
                            updSchd.DoSQL(upd);                
                        }
                            // This processes all of the other messages that are found in the OPTO boards
                            // This also captures ALL of the 'Z' commands coming back from autosend.
                        else    // update schedule
                        {
                            helper.Clear();
                            helper.Add("sdate", cdata.EndDate);
                            helper.Add("stime", cdata.EndTime);
                            helper.Add("count", 0);                                     // reset part count to soft reset Fox controllers

                            cur_status = stmtSchd.fetch("status");


                            if (cdata.Type == "Z")  // Shift Reset! (CMD line from Fox controllers at 'Z' command)
                            {
                                
                                act = stmtSchd.ifetch("act_count");                 // reset data storage cnt
                                if (cur_status.StartsWith("A"))
                                    act += cdata.Count;                             // save prv part count
                                helper.Add("tot_count", string.Format("tot_count + {0}", cdata.Count), false);
                                helper.Add("act_count", act);
                            }
                            else
                            {
                                helper.Clear();
                                helper.Add("sdate", cdata.EndDate);
                                helper.Add("stime", cdata.EndTime);
                                helper.Add("count", 0);


                                if (cur_status.StartsWith("S"))              // machine is in set up
                                {
                                    if (cdata.Count == 0)                    // if - then, ready to run
                                    {
                                        helper.Add("status", "S02");         // Set-up Running
                                        helper.Add("reason", "Set-up Running Default");
                                    }
                                    else
                                    {
                                        helper.Add("tot_count", string.Format("tot_count + {0}", cdata.Count), false);
                                        helper.Add("status", "S01");         // Set-up
                                        helper.Add("reason", "Set-up Default");
                                    }
                                }
                                else if (cdata.Count == 0)              // Machine is Running - No Counts
                                {
                                    helper.Add("status", "A01");		// Machine Running
                                    helper.Add("reason", "Machine Running");
                                }
                                else                                    // Machine Stopped D00 (because it's not making parts!)
                                {
                                    helper.Add("tot_count", string.Format("tot_count + {0}", cdata.Count), false);
                                    helper.Add("act_count", string.Format("act_count + {0}", cdata.Count), false);
                                    helper.Add("status", "D00");      // Machine Stopped
                                    helper.Add("reason", "Machine Stopped");
                                }
                            }

                            string upd = helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", stmtSchd.ifetch("id")));
                            Global.messLog.Flush(upd);
                            updSchd.DoSQL(upd);
                        }
                    }
                    else
                    {
                        if (cdata.Type != "Z")
                            Global.messLog.Flush(string.Format("MO <{0} {1}> on machine <{2}> in work center <{3}> not in schedule",
                                stmtCntr.fetch("mfg_root"), stmtCntr.fetch("mfg_proc"), cdata.Machine, stmtCntr.fetch("workcenter")));
                        else
                            Global.messLog.Flush(string.Format("Machine <{0}> in work center <{1}> not currently active",
                                cdata.Machine, stmtCntr.fetch("workcenter")));
                    }

                    if (cdata.Type == "Z")      // recieved a reset message, roll over
                        ResetAutoSend(stmtCntr);
                }
                else
                {
                    Global.messLog.Flush("No work center was found for machine " + cdata.Machine);
                }

                updSchd.Close();
                stmtCntr.Close();
                stmtSchd.Close();
            }
            else
                Global.messLog.Flush("Unknown response {0} from Opto", msg);

            return cdata;
        }


        // Resets the autosend feature in the O & D boards.

        private void ResetAutoSend(NorleRio.SqlStmt stmt)
        {
            int shiftStart = stmt.ifetch("shiftstart");
            int shiftEnd = NorleRio.MyConvert.HrMin(DateTime.Now);

            for (; shiftEnd < shiftStart; shiftEnd += 2400)
                ;
            for (; shiftStart <= shiftEnd; shiftStart += stmt.ifetch("shiftlen"))
                ;
            for (; shiftStart >= 2400; shiftStart -= 2400)
                ;

            if (shiftStart < shiftEnd)
                shiftStart = 0;

            string m = NorleRio.MyConvert.Right(stmt.fetch("machine"), 3).PadLeft(3,'0');
            string outMsg = "Z" + m + " " + shiftStart.ToString("00:00");
            Global.messLog.Flush(string.Format(">> {0}   (Re-initializing Autosend)", outMsg));

            string msg;
            if (!optoSerial.Write(outMsg + '\r', out msg, true))
            {
                Global.messLog.Flush("Error!  OPTO equipment not responding!");
                return;
            }

            if (!msg.StartsWith("LC"))
                Global.messLog.Flush("Unknown response from Z cmd: " + msg);
        }


        // Loops thru the count # of OPTO controllers attached, asking each for data.
        // This method initiates the 'poll' of the OPTO controllers

        private bool OptoPoll(out bool GotAllData)
        {
            bool ok = true;
            GotAllData = true;

            for (int i = 0; i < m_opto_lc; i++)
            {
                if (i == 2)     // equipment Lc=3 doesn't have a OPTO device tied to it
                    continue;

                TimeSpan poll_ts = TimeSpan.FromTicks(DateTime.Now.Ticks);
                double poll_tm;
                while (!m_ShutDownFlag && m_pushCommand == string.Empty)      // m_pushCommand is NOT empty when INTERRUPT OPTO command is sent
                {
                    Thread.Sleep(10);
                    poll_tm = TimeSpan.FromTicks(DateTime.Now.Ticks).Subtract(poll_ts).TotalMilliseconds;
                    if (poll_tm < 0 || poll_tm > 150)
                        break;
                }

                TimeSpan start_ts = TimeSpan.FromTicks(DateTime.Now.Ticks);

                bool done = false;
                string msg;
                while (!m_ShutDownFlag && !done && m_pushCommand == string.Empty)
                {
                    if (!optoSerial.Write(string.Format("?{0}\r", i), out msg, true))        // ask the OPTO for an update, a response is returned (valid data response or 1 sd)
                    {
                        Global.messLog.Flush(string.Format("Failed response to poll OptoMux device({0}), shutting down!", i));
                        ok = false;     // this sets comm error flag
                        break;
                    }
                    else
                    {
                        if (msg.StartsWith("*"))    // the OPTO is returning a 'done' message - this appears to signal processing complete
                            done = true;
                        else
                            OptoProcess(msg);       // otherwise, returns string indicating data (A/D/F/C/X/Z messages)
                    }

                    if (TimeSpan.FromTicks(DateTime.Now.Ticks).Subtract(start_ts).TotalSeconds > 10)   // 10 second search
                    {
                        Global.messLog.Flush("Opto poll timeout {0}", i);
                        break;
                    }
                }

                if (!done)
                    GotAllData = false;

                if (m_ShutDownFlag || m_pushCommand != string.Empty)        // m_pushCommand is NOT empty when INTERRUPT OPTO command is sent
                    break;
            }

            return ok;
        }


        private void DelayMs(int ms)
        {
            TimeSpan delay_ts = TimeSpan.FromTicks(DateTime.Now.Ticks);

            while (TimeSpan.FromTicks(DateTime.Now.Ticks).Subtract(delay_ts).TotalMilliseconds < ms)
                Thread.Sleep(10);
        }

        // This resets both the Opto and Fox boards.  It updates the Opto and Fox boards with the current date/time.
        // Uses Opto class's Serial Write function to get to these boards via the RS232 port.

        public bool OptoReset(string p_action)
        {
            bool ok = true;
            NorleRio.SqlStmt optoCntrlr = new NorleRio.SqlStmt(mConn);

            try
            {
                optoCntrlr.DoSQL("SELECT COUNT(*) AS cnt FROM opto WHERE program = 'GREENING'");
                m_opto_lc = optoCntrlr.ifetch("cnt");

                if (m_opto_lc > 0)
                {
                    Global.messLog.Flush(p_action + "ing exection of OPTO local controllers");

                    switch (p_action)
                    {
                        case "Stopp":																// for stopping Opto/Fox controllers, only
                            optoSerial.Write("", out p_action);
                            break;

                        case "Continue":															// else, start opto's

                            #region SetTimeAndDate
                            // Send to each controller the current date/time
                            for (int i = 0; i < m_opto_lc; i++)
                            {
                                if (i != 2)			// the third controller is skipped
                                {
                                    DateTime Now = DateTime.Now;
                                    string cmd = string.Format("S{0}T=4{1}4\r\n", i, Now.ToString("HH:mm:ss"));
                                    optoSerial.RawWrite(cmd);
                                    DelayMs(500);

                                    cmd = string.Format("S{0}D=4{1}4\r\n", i, Now.ToString(FOX_DATE_STR));
                                    optoSerial.RawWrite(cmd);
                                    DelayMs(500);
                                }
                            }
                            #endregion

                            Global.messLog.Flush("Checking Opto boards are complete");

                            bool done;
                            do
                            {
                                if (!OptoPoll(out done))
                                {
                                    ok = false;
                                    break;
                                }
                                if (done) break;
                            } while (!m_ShutDownFlag);

                            break;
                    }
                }
                else
                {
                    Global.messLog.Flush("Error! No OPTO devices found in opto table");
                }
            }
            catch (Exception ex)
            {
                Global.messLog.Flush("OptoReset Excp:" + ex.Message);
                ok = false;
            }

            Global.messLog.Flush("Opto Reset Complete");
            optoCntrlr.Close();

            return ok;
        }


        // Checks to see if there is a message from the GUI to reset a controller from the GUI.
        // Writes the 'code' out to the OPTO controllers.

        private void ProcPush()
        {
            if (m_pushCommand != string.Empty)
            {
                Global.messLog.Flush("Sending Linx Push: " + m_pushCommand);			// log the message coming from LinxOp buffer

                string data;
                if (!optoSerial.Write(m_pushCommand, out data))			// outgoing message from LinxOp to OPTO boards
                    Global.messLog.Flush(string.Format("Failed remote push command! {0}", m_pushCommand));
                m_pushCommand = string.Empty;
                Global.messLog.Flush("Push response {0}", data);

                if (data.StartsWith("!"))										// incoming messages back from OPTO boards after push message
                    m_pushResponse = ParseCountData(data.Substring(1));
                else
                    OptoProcess(data);

                m_pushEvent.Set();													// wakes up the waiting PushCommand caller
            }
        }


        // Called on each pass of the run loop; currently does nothing.

        private void ResetShift()
        {
        }


        // Checks each machine for it's reset time (ShiftStart).  Calls reset method if time OK!
        // Class variable resetId starts at 0.  Looks at each machine in turn.
        // This is used to offset the checking time.

        private void CheckAutoSend()
        {
            if (resetId != -1)
            {
                NorleRio.SqlStmt stmt = new NorleRio.SqlStmt(mConn);
                bool ok;

                if (resetId == 0)
                    ok = stmt.DoSQL("SELECT * FROM workcntr WHERE SUBSTRING(machine, 0, 3) = 'M0' ORDER BY id");
                else
                    ok = stmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE SUBSTRING(machine, 0, 3) = 'M0' and id > {0} ORDER BY id", resetId));

                if (ok)
                {
                    ResetAutoSend(stmt);
                    resetId = stmt.ifetch("id");
                }
                else
                    resetId = -1;

                stmt.Close();
            }
        }


        // Run the OPTO thread
        // Resets the linx controllers.
        // Spawn off the Linx thread, finish OPTO fcns in thread here.

        public void Run()
        {
            mConn.Mess = Global.messLog;
            if (!mConn.dbConnect())
            {
                Global.messLog.Flush("Unable to connect to Main Database!");
            }
            else
            {
                m_LinxHandler = new LinxHandler();              // linxSerial, optoHandler go with Linx's time.
                m_LinxHandler.LinxPort = linxSerial;
                m_LinxHandler.optoHandler = this;

                if (m_LinxHandler.LinxReset())                  // resetting Linx devices here
                {
                    ThreadStart ts = new ThreadStart(m_LinxHandler.Run);    // this thread handles Linx Terminals communications
                    m_LinxThread = new Thread(ts);
                    m_LinxThread.Name = "Linx";
                    m_LinxThread.Start();
                    Global.messLog.Flush("Started Linx Thread");

                    m_pushCommand = string.Empty;               // OPTO push command
                    double polltm; bool got_all;

                    try
                    {
                        TimeSpan ots = TimeSpan.FromTicks(DateTime.Now.Ticks);  // OPTO thread time...

                        resetId = 0;

                        while (!m_ShutDownFlag)
                        {
                            Thread.Sleep(50);                   // wait/kill time...

                            ProcPush();                         // OPTO push commands/status checks
                            polltm = TimeSpan.FromTicks(DateTime.Now.Ticks).Subtract(ots).TotalMilliseconds;
                            if (polltm < 0 || polltm > 250)
                            {
                                if (!OptoPoll(out got_all))
                                    break;
                                ots = TimeSpan.FromTicks(DateTime.Now.Ticks);    // start time to measure OPTO boards call freq
                            }
                            ResetShift();
                            CheckAutoSend();						// checks each nightly shift time & sends 'z' if true
                        }
                    }
                    catch (Exception ex)
                    {
                        Global.messLog.Flush(string.Format("Opto Run Excp: {0}", ex.Message));
                    }

                    m_pushEvent.Set();								// releases any caller still waiting on a push command

                    m_LinxHandler.RequestStop();					// stopping Linx thread
                    m_LinxThread.Join();							// waits for Linx thread to die first...
                }
                else
                    Global.messLog.Flush("Linx Reset Failed!");
            }

            linxSerial.Close();
            optoSerial.Close();
            mConn.Close();
            Global.messLog.Flush("Opto and Linx process stopped");
        }
    }
}
