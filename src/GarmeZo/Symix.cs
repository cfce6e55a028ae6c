/*
 * Builds one quoted, space-separated transaction line for an event type and appends it to
 * symix.dat in the application folder, logging the same line. Each call first loads the most
 * recent workdata row. Job types take their dates and times from that row, or from the passed
 * LinxData. They take workcenter and manufacturing fields from the workcntr statement, which the
 * caller must already have positioned. Time events and the J3END, J4END, J6 and J7 types read the
 * LinxData instead.
 */
using System;
using System.IO;
using NorleRio;

namespace GarmeZo
{
    class Symix
    {
        private const string DATE_TIME_STR = "yyyy-MM-dd HH:mm:ss";
        private const string DATE_STR = "yyyy-MM-dd";
        private const string FOX_DATE_STR = "MM/dd/yy";
        /// <summary>
        /// Six digits with no separators: two each for month, day and year.
        /// </summary>
        private const string CDATE_FMT = "MMddyy";

        /// <summary>
        /// Passes a null LinxData, so it only suits the types that read nothing from it: J1, J2,
        /// J3, J3SETUP and J4.
        /// </summary>
        public static void Write(string p_type, string pgm_loc, SqlStmt workcntr)
        {
            Write(null, p_type, pgm_loc, workcntr);
        }
        //    LinxData = uses Date, Empid, Qty, Scrap, Lot, and Location
        public static void Write(LinxData xdata, string p_type, string pgm_loc, SqlStmt workcntr)
        {
            SqlStmt stmt = new SqlStmt("MainConn");
            stmt.Mess = Global.messLog;
            // The workdata row is chosen by the last identity issued for the workdata table, so
            // this must run after the matching workdata insert and reads whatever identity is
            // current at that moment.
            stmt.DoSQL("SELECT IDENT_CURRENT ('workdata') AS ident");
            int workdata_id = stmt.ifetch("ident");
            stmt.DoSQL(string.Format("SELECT * FROM workdata WHERE id = {0}", workdata_id));

            // Stays as the raw type when the type is not recognised; the default case then
            // relabels the log entry as "Text" and writes the bare type string as the line.
            string str = p_type;
            string cdate;
            string ctime;

            // The last character of the type becomes the event number; "T3" writes "3".
            if (p_type.StartsWith("T"))                       // T1-T4 time event
            {
                cdate = xdata.Date.ToString(CDATE_FMT);
                ctime = MyConvert.GetCTimeStr(xdata.Date);

                str = string.Format("\"AAT\" \"{0}\" \"{1}\" \"{2}\" \"{3}\"",
                    xdata.Empid, p_type.Substring(p_type.Length - 1), cdate, ctime);
            }
            else
                switch (p_type)
                {
                    case "J1":
                        #region Start of Job transaction file

                        // The start record takes the start date and time from the workdata row; J2
                        // is the same record with sequence "2" and the end date and time.
                        cdate = stmt.dtfetch("sdate").ToString(CDATE_FMT);
                        ctime = MyConvert.GetCTimeStr(stmt.ifetch("stime"));

                        // The work center is reordered as its last four characters followed by its
                        // first two, so "AB1234" becomes "1234AB". A work center under four
                        // characters would throw. The mfg_root value goes through an integer, so
                        // "00123" becomes "123", followed by "-000". mfg_proc gets a leading "0".
                        str = string.Format("\"AAJ\" \"{0}{1}\" \"1\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6}",
                            workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                            workcntr.fetch("workcenter").Substring(0, 2),
                            cdate, ctime,
                            MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                            "00", workcntr.fetch("mfg_proc"));

                        #endregion
                        break;
                    case "J2":
                        #region Start of Job transaction file (duplicate)

                        cdate = stmt.dtfetch("edate").ToString(CDATE_FMT);
                        ctime = MyConvert.GetCTimeStr(stmt.ifetch("etime"));

                        str = string.Format("\"AAJ\" \"{0}{1}\" \"2\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6}",
                            workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                            workcntr.fetch("workcenter").Substring(0, 2),
                            cdate, ctime,
                            MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                            "00", workcntr.fetch("mfg_proc"));

                        #endregion
                        break;
                    case "J3":
                        #region Inspection/Setup transaction file

                        // Uses the start stamp when the row has one, otherwise the end stamp.
                        if (stmt.IsNull("sdate"))
                        {
                            cdate = stmt.dtfetch("edate").ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(stmt.ifetch("etime"));
                        }
                        else
                        {
                            cdate = stmt.dtfetch("sdate").ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(stmt.ifetch("stime"));
                        }

                        str = string.Format("\"AAJ\" \"{0}{1}\" \"3\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6}",
                            workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                            workcntr.fetch("workcenter").Substring(0, 2),
                            cdate, ctime,
                            MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                            "00", workcntr.fetch("mfg_proc"));

                        #endregion
                        break;
                    // Same record as J3, but always stamped with the row's end time.
                    case "J3SETUP":
                        #region J3 Rebate Setup
                        {
                            cdate = stmt.dtfetch("edate").ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(stmt.ifetch("etime"));

                            str = string.Format("\"AAJ\" \"{0}{1}\" \"3\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6}",
                                workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                                workcntr.fetch("workcenter").Substring(0, 2),
                                cdate, ctime,
                                MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                                "00", workcntr.fetch("mfg_proc"));
                        }
                        #endregion
                        break;
                    // Stamped with the LinxData time instead of anything in the workdata row.
                    case "J3END":
                        #region J3 Rebate Setup
                        {
                            cdate = xdata.Date.ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(xdata.Date);

                            str = string.Format("\"AAJ\" \"{0}{1}\" \"3\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6}",
                                workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                                workcntr.fetch("workcenter").Substring(0, 2),
                                cdate, ctime,
                                MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                                "00", workcntr.fetch("mfg_proc"));
                        }
                        #endregion
                        break;
                    case "J4END":
                        #region Completed Job transaction file
                        cdate = xdata.Date.ToString(CDATE_FMT);
                        ctime = MyConvert.GetCTimeStr(xdata.Date);
                        string qty = xdata.Qty;
                        if (MyConvert.ToDouble(xdata.Qty) == 0)
                        {
                            qty = "0.001";
                        }

                        str = string.Format("\"AAJ\" \"{0}{1}\" \"3\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6} \"Y\" \"{7}\" \"{8}\" \"{9}\" {10}",
                            workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                            workcntr.fetch("workcenter").Substring(0, 2),
                            cdate, ctime,
                            MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                            "00", workcntr.fetch("mfg_proc"),
                            xdata.Location,
                            xdata.Lot,
                            qty,
                            xdata.Scrap);

                        #endregion
                        break;
                    case "J4":
                        #region Scrapped part transaction file

                        cdate = stmt.dtfetch("edate").ToString(CDATE_FMT);
                        ctime = MyConvert.GetCTimeStr(stmt.ifetch("etime"));

                        // The weight is rounded to three decimals before the zero test, so a
                        // weight of 0.0004 formats as "0.000" and is sent as "0.001".
                        double wt = stmt.dfetch("weight");
                        qty = wt.ToString("0.000");
                        if (MyConvert.ToDouble(qty) == 0)
                        {
                            qty = "0.001";
                        }

                        // Marked "N" with an empty location and lot and a scrap of 0, unlike
                        // J4END, which writes "Y" and the LinxData fields.
                        str = string.Format("\"AAJ\" \"{0}{1}\" \"3\" \"{2}\" \"{3}\" \"{4}-0{5}\" 0{6} \"N\" \"\" \"\" \"{7}\" 0",
                            workcntr.fetch("workcenter").Substring(workcntr.fetch("workcenter").Length - 4),
                            workcntr.fetch("workcenter").Substring(0, 2),
                            cdate, ctime,
                            MyConvert.ToInt32(workcntr.fetch("mfg_root")).ToString(),
                            "00", workcntr.fetch("mfg_proc"), qty);

                        #endregion
                        break;
                    case "J6":
                        #region Set up transaction  file
                        {
                            cdate = xdata.Date.ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(xdata.Date);

                            // Unlike the job records, J6 and J7 identify the employee and
                            // department, not the work center; Dept is read here too.
                            str = string.Format("\"AAJ\" \"{0}\" \"6\" \"{1}\" \"{2}\" \"{3}\"",
                                xdata.Empid, cdate, ctime, xdata.Dept);
                            break;
                        }
                    #endregion
                    case "J7":
                        #region Loss transaction  file
                        {
                            cdate = xdata.Date.ToString(CDATE_FMT);
                            ctime = MyConvert.GetCTimeStr(xdata.Date);

                            str = string.Format("\"AAJ\" \"{0}\" \"7\" \"{1}\" \"{2}\" \"{3}\"",
                                xdata.Empid, cdate, ctime, xdata.Dept);
                            break;
                        }
                    #endregion
                    default:
                        p_type = "Text";
                        break;
                }

            Global.messLog.Flush(string.Format("SYMIX: {0} [{1}]:{2}", p_type, pgm_loc, str));
            try
            {
                // Appends, so every call adds one line. A failed open or write is logged and
                // swallowed, and the transaction then exists only in the message log.
                StreamWriter strm = new StreamWriter(MessLog.ApplicationPath() + @"\symix.dat", true);
                strm.WriteLine(str);
                strm.Close();
            }
            catch (Exception e)
            {
                Global.messLog.Flush(string.Format("Failed write to symix.dat: {0}", e.Message));
            }

            // Closes the workdata query on the normal path; it is reached even when the file write
            // failed.
            stmt.Close();
        }
    }
}
