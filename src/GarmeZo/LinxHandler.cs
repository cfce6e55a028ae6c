/*
 * Drives a polled serial network. LinxReset opens the main database connection, hands it and the
 * opto handler to linxProc, and switches the network to polled mode. It then drains offline data
 * by polling until 900 idle replies arrive in a row. Run then loops until RequestStop sets the
 * shutdown flag. Each pass either sends the next queued download, spaced at least 300 ms apart, or
 * sends a poll. Every reply goes through ProcPoll, which logs station events, answers a station
 * coming online with a clock command and passes data replies to linxProc. linxProc's replies are
 * written back to the port.
 */
using System;
using System.Threading;
using CommLibrary;
using NorleRio;

namespace GarmeZo
{
    class LinxHandler
    {
        private const string DATE_TIME_STR = "yyyy-MM-dd HH:mm:ss";
        private const string DATE_STR = "yyyy-MM-dd";
        private const string FOX_DATE_STR = "MM/dd/yy";
        private const string CDATE_FMT = "MMddyy";

        #region Links

        /// <summary>
        /// Has no connection until LinxReset assigns mConn and the opto handler, so LinxReset must
        /// run before any reply reaches ProcPoll.
        /// </summary>
        private LinxProc linxProc = new LinxProc();
        private CommLibrary.LinxSerial linxSerial;
        private OptoHandler m_optoHandler;

        public CommLibrary.LinxSerial LinxPort
        {
            get { return linxSerial; }
            set { linxSerial = value; }
        }
        public OptoHandler optoHandler
        {
            get { return m_optoHandler; }
            set { m_optoHandler = value; }
        }
        #endregion

        #region Ole DB Connections
        private SqlConn mConn = new SqlConn("MainConn");
        #endregion

        /// <summary>
        /// Volatile so that a RequestStop call from another thread is seen by the polling loops in
        /// LinxReset and Run on their next check.
        /// </summary>
        private volatile bool m_ShutDownFlag;
        /// <summary>
        /// Queue of outgoing commands; it is handed to linxProc.Execute, and Run sends its entries
        /// front first, one per 300 ms window, without the trailing carriage return, which Run
        /// adds.
        /// </summary>
        private TList<string> download = new TList<string>();

        public void RequestStop()
        {
            m_ShutDownFlag = true;
        }

        private bool m_online = false;
        private bool m_timeout = false;
        private int m_okay_to_send = 0;
        /// <summary>
        /// The last clock command sent, kept only so the unknown-message log can show what was
        /// transmitted before the bad reply.
        /// </summary>
        private string m_old = null;


        /// <summary>
        /// Classifies one reply by the two characters at index 10 and 11. A "*" reply counts toward
        /// m_okay_to_send and is otherwise ignored; any other reply resets that count.
        /// </summary>
        private void ProcPoll(string msg)
        {
            if (msg != string.Empty)
                m_timeout = false;
            if (m_online)
            {
                if (msg.StartsWith("*"))
                {
                    m_okay_to_send++;
                    return;
                }
                else
                    m_okay_to_send = 0;
            }
            else
            {
                if (msg.StartsWith("*"))
                    m_okay_to_send++;
                else
                    m_okay_to_send = 0;
            }

            // An empty reply is treated as a timeout, and the message is logged only on the first
            // one in a row, until a reply (a "*" as well) clears m_timeout.
            if (msg == string.Empty)
            {
                if (!m_timeout)
                    Global.messLog.Flush("LINX network not responding.   Communications time out has occurred.");
                m_timeout = true;
                return;
            }

            // Replies shorter than 12 characters get a blank type, so they fall through to the "*"
            // check or the unknown-message branch. For example, "0102xxxxxxON" gives "ON" for
            // station 01-02.
            string type = (msg.Length >= 12) ? msg.Substring(10, 2) : "  ";
            if (type == "ON")
            {

                Global.messLog.Flush(string.Format("Station {0}-{1} now online",
                    msg.Substring(0, 2), msg.Substring(2, 2)));
                //
                //  Send updated time if someone is back online
                //
                DateTime dt = DateTime.Now;
                // The clock body is HHmmss, then "00", then yyMMdd, then the day of week plus one
                // (Sunday 1 to Saturday 7). For example, 14:05:30 on a Tuesday starts "14053000"
                // and ends in "3".
                m_old = string.Format("{0}-{1}:CLOCK /{2}{3}/\r",
                        msg.Substring(0, 2), msg.Substring(2, 2),
                        dt.ToString("HHmmss00yyMMdd"), (int)dt.DayOfWeek + 1);
                string rt;
                linxSerial.Write(m_old, out rt);
            }
            else if (type == "OF")
            {

                Global.messLog.Flush(string.Format("{0}Station {1}-{2} went offline",
                    MyConvert.MaxLength(msg, 30), msg.Substring(0, 2), msg.Substring(2, 2)));
            }
            else if (type == "MO")
            {

                Global.messLog.Flush(string.Format("{0}Master Station {1}-{2} starting up",
                    MyConvert.MaxLength(msg, 30), msg.Substring(0, 2), msg.Substring(2, 2)));
            }
            else if (type.StartsWith("-"))  //  Response ---OK
            {
                //
                //    Start processing the data
                //
                string rt;
                // Hands the reply and the download queue to linxProc, and writes whatever it
                // returns straight back to the network.
                string responses = linxProc.Execute(msg, download);
                Global.messLog.Flush("Dataout: " + responses);
                linxSerial.Write(responses, out rt);
            }
            else if (!msg.StartsWith("*"))
            {
                Global.messLog.Flush("Error:");
                Global.messLog.Flush(" XMIT - " + m_old);
                Global.messLog.Flush(" RECV - " + msg);
                Global.messLog.Flush("Unknown message received");
            }
        }


        public bool LinxReset()
        {
            //
            //    Make not available until we finish data logs
            //
            mConn.Mess = Global.messLog;
            if (!mConn.dbConnect())
            {
                Global.messLog.Flush("Unable to connect to Main database");
                return false;
            }
            linxProc.Connection = mConn;
            linxProc.optoHandler = m_optoHandler;

            m_online = false;

            Global.messLog.Flush("Starting LINX network and processing offline data");

            string response;
            // Puts the network in polled mode before the first poll; a failed write aborts the
            // reset and returns false.
            if (!linxSerial.Write("POLLED. ECHO OFF. LINEFEED OFF.\r", out response))
                return false;

            int consec_cnt = 0;

            // 900 consecutive "*" replies mean no offline data is left. Any real reply restarts
            // the count, so the loop runs for as long as stations keep sending data.
            while (!m_ShutDownFlag && consec_cnt < 900)
            {
                if (!linxSerial.Write("\u0005\r", out response))
                    return false;

                if (response.StartsWith("*"))
                    consec_cnt++;
                else
                {
                    consec_cnt = 0;
                    ProcPoll(response);
                }
            }
            Global.messLog.Flush("Offline data done");
            // Also returns true when the loop ended because of the shutdown flag.
            return true;
        }

        public void Run()
        {
            // Starting the timer at "now" makes the first queued download wait 300 ms, like every
            // later one.
            TimeSpan tspan = TimeSpan.FromTicks(DateTime.Now.Ticks);
            bool good = true;

            try
            {
                while (!m_ShutDownFlag)
                {
                    Thread.Sleep(50);
                    //
                    //    Pending downloads
                    //
                    string cmd = null;
                    // While a download is waiting but its 300 ms has not passed, cmd stays null
                    // and this pass sends nothing, not even a poll.
                    if (download.Count > 0)
                    {
                        //
                        //    Make download ticks time constant
                        //
                        double dif = TimeSpan.FromTicks(DateTime.Now.Ticks).Subtract(tspan).TotalMilliseconds;

                        // A negative difference means the system clock moved backwards; sending at
                        // once keeps the queue from stalling until the clock catches up.
                        if (dif < 0 || dif > 300)
                        {
                            cmd = string.Format("{0}\r", download[0]);
                            Global.messLog.Flush("Sending: " + download[0]);
                            download.RemoveAt(0);
                            tspan = TimeSpan.FromTicks(DateTime.Now.Ticks);
                        }
                    }
                    else
                        cmd = "\u0005\r";   //  <ctrl E>

                    //
                    //    No pending request... send regular poll
                    //
                    if (cmd != null)
                    {
                        string response;
                        // Logs only changes between reachable and unreachable, so a dead port
                        // produces one "offline" line rather than one line every 50 ms.
                        if (linxSerial.Write(cmd, out response))
                        {
                            if (!good)
                                Global.messLog.Flush("LINX Terminal back online");
                            good = true;
                            ProcPoll(response);
                        }
                        else
                        {
                            if (good)
                                Global.messLog.Flush("LINX Terminal offline!!");
                            good = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop for good; Run does not restart itself.
                Global.messLog.Flush(string.Format("Linx Run Excp: {0}", e.Message));
            }
            Global.messLog.Flush("Linx process stopped");
        }
    }

}
