/*
 * Turns one fixed-column frame from a terminal into database work and a reply line. Execute takes
 * the frame and a caller-owned list and looks the employee up. It then dispatches on the function
 * character and subtype to a handler that reads and writes the employee, time, schedule, work
 * center, message and routing tables. Screen handlers append station-prefixed lines to that list
 * and mark the last one with "@", while handlers leave a short reply in m_line, which Execute
 * wraps as "station/reply/\r". Machine counts come from the OptoHandler, so Connection and
 * optoHandler must be set before Execute runs. One LinxData object and the open-shift fields
 * persist across calls, so values set by one frame are still there for the next.
 */
using System;
using CommLibrary.Protocols;
using System.Net.Sockets;
using System.Linq;
using NorleRio;

/*********************************************************************************
 *   Processes commands from the Linx BDE terminals.  A data buffer is received,
 *   data is processed, and a text buffer is returned.
 ***********************************************************************************/

namespace GarmeZo
{
	class LinxProc
	{
		/// <summary>
		/// Formats for SQL and screen text: DATE_TIME_STR fills ODBC {ts '...'} escapes, DATE_STR
		/// fills {d '...'} escapes, and SpecialDate uses FOX_DATE_STR for the two-digit-year form
		/// shown on screens.
		/// </summary>
		const string DATE_TIME_STR		= "yyyy-MM-dd HH:mm:ss";
		const string DATE_STR			= "yyyy-MM-dd";
		const string FOX_DATE_STR		= "MM/dd/yy";
		const string CDATE_FMT			= "MMddyy";
		/// <summary>
		/// Work-center suffix that ProcF2 shows when no schedule row joins the work center to its
		/// mounted MO.
		/// </summary>
		const string NO_MO_LINE		= "%09MO:none%09%09  ---";

		/// <summary>
		/// The "AA-BB:" prefix built from the first four frame characters. Every download line and
		/// the reply begin with it, and InsertAtSign relies on its length.
		/// </summary>
		string m_station;
		/// <summary>
		/// Single characters taken from the frame: m_type picks the handler in Execute and
		/// m_subtype picks the case inside it.
		/// </summary>
		string m_type, m_subtype;
		OptoHandler m_optoHandler;
		/// <summary>
		/// Reply body for the current frame. Handlers overwrite it and Execute wraps it last.
		/// ProcIn and ProcOut also compare it with a starting marker to see whether a case already
		/// set a reply.
		/// </summary>
		string m_line;

		/// <summary>
		/// Execute positions this on the sender's employee row. Handlers read its date, shift,
		/// stime, etime and workcenter as the stored sign-in state without querying it again, so it
		/// must stay on that row until Execute closes it.
		/// </summary>
		NorleRio.SqlStmt empStmt;
		string m_empName;
		/// <summary>
		/// Created once and reused for every frame. Execute overwrites Empid and Date, but fields
		/// such as Dept, Qty and Lot keep their last values until a handler sets them again.
		/// </summary>
		LinxData xdata = new LinxData();
		/// <summary>
		/// The caller's list for the current frame. AddToDownload appends to it and InsertAtSign
		/// edits its last entry.
		/// </summary>
		NorleRio.TList<string> m_download;

		/// <summary>
		/// Open-shift start, used as the start of workdata rows for a job that has no schedule row.
		/// ChkOSTime only ever moves it earlier, and on a new instance it starts at 0 and
		/// DateTime.MinValue.
		/// </summary>
		int m_ostime;
		DateTime m_osdate;

		NorleRio.SqlConn mConn;

		public NorleRio.SqlConn Connection {
			get { return mConn; }
			set { mConn = value; }
		}

		/// <summary>
		/// Doubles each single quote so a value can sit inside a '...' SQL literal; for example,
		/// it's becomes it''s. Null comes back as null.
		/// </summary>
		static string SqlQuote(string s) {
			return s == null ? s : s.Replace("'", "''");
		}

		// Buisness Logic Functions
		string MaxLength(string s, int spos, int len) {
			// Returns up to len characters of s, starting at spos. Any exception, such as a null s
			// or a spos past the end, gives an empty string. For example, MaxLength("Christopher",
			// 0, 10) gives "Christophe", and MaxLength("abc", 5, 2) gives "".
			string outBuf = string.Empty;

			try {
				outBuf = s.Substring(spos);
				if (outBuf.Length > len)
					outBuf = outBuf.Substring(0, len);
			}
			catch { }


			return outBuf;
		}

		/// <summary>
		/// Parses the header that all frames share, checks the employee and runs one handler.
		/// Besides the lines added to dwn, the returned string is the only result.
		/// </summary>
		public string Execute(string data, NorleRio.TList<string> dwn) {
			// Stays false when any header field fails to parse. No database work then runs, and
			// the body stays empty.
			bool valid = false;
			try {
				// The leading space shifts the frame so the offsets below count from 1. Frame
				// characters 0-1 and 2-3 form the station, so "0A" and "12" give "0A-12:". Frame
				// character 11 is the function and character 12 is the subtype.
				data = " " + data;
				m_download = dwn;
				m_line = string.Empty;
				// Opened before anything can fail, so the Close at the end has a statement even
				// when the header does not parse.
				empStmt = new SqlStmt(mConn);

				m_station = string.Format("{0}-{1}:", data.Substring(1, 2), data.Substring(3, 2));
				m_type = data.Substring(12, 1);
				m_subtype = data.Substring(13, 1);

				// The employee id is four characters. Two-digit year, month and day sit at 19-24,
				// and hour and minute at 26-29, with position 25 skipped; seconds are always zero.
				// Adding 2000 to the year means only years 2000 to 2099 can come from a frame.
				xdata.Empid = data.Substring(14, 4);
				xdata.Date = new DateTime(MyConvert.ToInt32(data.Substring(19, 2)) + 2000,
										  MyConvert.ToInt32(data.Substring(21, 2)),
										  MyConvert.ToInt32(data.Substring(23, 2)),
										  MyConvert.ToInt32(data.Substring(26, 2)),
										  MyConvert.ToInt32(data.Substring(28, 2)), 0, 0);

				Global.messLog.Flush(string.Format("Station: {0} Type: {1} SubType: {2} EmpId: {3} Date: {4}", m_station, m_type, m_subtype, xdata.Empid, xdata.Date));
				valid = true;
			} catch (Exception x) {
				// When the failure comes before m_station is set, the reply reuses the station of
				// the previous frame.
				Global.messLog.Flush("Execute Excp: station {0} m_type {1} {2}", m_station, m_type, x.Message);
			}

			if (valid) {
				// The lookup both checks the sender and leaves empStmt on that row for the
				// handlers. An unknown id gives an E reply, and no handler runs.
				if (empStmt.DoSQL(string.Format("SELECT * FROM employee WHERE emp_id = '{0}'", SqlQuote(xdata.Empid)))) {
					// First name cut to 10 characters; the Y replies built by the handlers start
					// with it.
					m_empName = MaxLength(empStmt.fetch("first_name"), 0, 10);
					// Each handler runs in its own try. On an exception the body is whatever
					// m_line held at that moment, such as the bare "Y" marker that ProcIn sets
					// first.
					switch (m_type[0]) {
							// Enter into Work Area
						case 'I':
							try {
								ProcIn(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcIn Exception: {0}", x.Message);
							}
							break;
							// Leave the Work Area
						case 'O':
							try {
								ProcOut(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcOut Exception: {0}", x.Message);
							}
							break;
							// Display Messages
						case '1':
							try {
								ProcF1(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcIn Exception: {0}", x.Message);
							}
							break;
							// Display Work Schedule
						case '2':
							try {
								ProcF2(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcF2 Exception: {0}", x.Message);
							}
							break;
							// Machine Schedule
						case '3':
							try {
								ProcF3(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcF3 Exception: {0}", x.Message);
							}
							break;
							// Machine Functions
						case '4':
							try {
								ProcF4(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcF4 Exception: {0}", x.Message);
							}
							break;
							// MO Info, Routing, Package Label
						case '6':
						case '7':
						case '8':
							try {
								// Functions 6, 7 and 8 share one handler, and its reply names
								// which one was used via m_type.
								ProcF678(data);
							} catch (Exception x) {
								Global.messLog.Flush("ProcF678 Exception: {0}", x.Message);
							}
							break;
						default:
							// Unknown function characters reach this point only after the employee
							// check has passed.
							m_line = string.Format("EInvalid Function <{0}>% Data Ignored.", m_type);
							break;
					}
				} else {
					m_line = string.Format("EWho is <{0}>?% Employee not in Database!", xdata.Empid);
				}
			}

			// For example, station "0A-12:" and body "Y<name>% Message function executed." give
			// "0A-12:/Y<name>% Message function executed./\r".
			m_line = string.Format("{0}/{1}/\r", m_station, m_line);
			empStmt.Close();

			return m_line;
		}

		/// <summary>
		/// Source of machine counts for GetCounts. It must be set before frames for functions 3, 4
		/// or 6-8 arrive, because those read counters.
		/// </summary>
		public OptoHandler optoHandler {
			get { return m_optoHandler; }
			set { m_optoHandler = value; }
		}

		/// <summary>
		/// Handles sign-in, lunch, break and manual login. A line left at its starting "Y" (sign-in,
		/// manual login, or a subtype not listed) gets the unread-message greeting; any other
		/// reply is kept.
		/// </summary>
		void ProcIn(string data) {
			// m_jc is stored as jobclass in the data row and stays a single space.
			string m_jc = " ", m_shift, m_wcntr;
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt s3 = new SqlStmt(mConn);
			SqlStmt upStmt = new SqlStmt(mConn);
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);

			m_line = "Y";

			switch (m_subtype) {
					// Sign In
				case "1":
					// Sign-in frame columns: shift at 31-32, department at 44-46 and requested
					// work center at 48-53. Start and end times are read below from 34-37 and
					// 39-42.
					m_shift = data.Substring(31, 2).ToUpper();
					xdata.Dept = data.Substring(44, 3).ToUpper().Trim();
					m_wcntr = data.Substring(48, 6);
					Global.messLog.Flush(string.Format("shift {0} dept {1} workcenter {2}", m_shift, xdata.Dept, m_wcntr));

					// The shift must exist, and s3 stays on its row to supply the default start
					// and end times.
					if (s3.DoSQL(string.Format("SELECT * FROM shifts WHERE shift = '{0}'", SqlQuote(m_shift)))) {
						// If the stored sign-in time is later than this frame and the shift is the
						// same, this frame only adds the rest of the work group to the schedule.
						// There is no employee update and no time record, and the break leaves the
						// switch at once.
						if (empStmt.dtfetch("date") > xdata.Date && empStmt.fetch("shift") == m_shift) {
							if (rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
								// From here m_wcntr holds the group name. The loop adds one
								// date-only schedule row for each work center in that group,
								// including the one entered.
								m_wcntr = rStmt.fetch("group_name");
								bool more = rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE group_name = '{0}'", SqlQuote(m_wcntr)));
								while (more) {
									helper.Clear();
									helper.Add("emp_id", empStmt.fetch("emp_id"));
									helper.Add("date", xdata.Date.Date);
									helper.Add("shift", m_shift);
									helper.Add("workcenter", rStmt.fetch("workcenter"));
									upStmt.DoSQL(helper.BuildInsert("INSERT INTO schedule"));

									more = rStmt.dbSkip();
								}
								m_line = string.Format("Y{0}% Work group {1} added.", m_empName, m_wcntr);
							} else
								m_line = string.Format("EWork Center <{0}> is not valid!", m_wcntr);
							break;
						}

						// Normal sign-in. rStmt must stay on this work center row until the group
						// query below replaces it, because direct and both Symix.Write calls read
						// from it.
						if (rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
							// The employee row and the time record store the group name, not the
							// work center that was entered.
							m_wcntr = rStmt.fetch("group_name");
							helper.Clear();
							helper.Add("date", xdata.Date);
							helper.Add("shift", m_shift);
							helper.Add("workcenter", m_wcntr);
							helper.Add("direct", rStmt.tfetch("direct"));

							// Four asterisks take the shift's default start. Otherwise the hour
							// and minute digits combine as HHMM, so "07" and "30" give 730. The
							// end time at 39-42 is read the same way.
							int m_btime = data.Substring(34, 4) == "****" ? s3.ifetch("stime") : MyConvert.ToInt32(data.Substring(34, 2)) * 100 + MyConvert.ToInt32(data.Substring(36, 2));
							int m_etime = data.Substring(39, 4) == "****" ? s3.ifetch("etime") : MyConvert.ToInt32(data.Substring(39, 2)) * 100 + MyConvert.ToInt32(data.Substring(41, 2));

							helper.Add("stime", m_btime);
							helper.Add("etime", m_etime);

							// The employee row now holds this full sign-in timestamp in date.
							// Lunch, break, sign-out and the schedule screen read it back as the
							// sign-in state.
							upStmt.DoSQL(helper.BuildUpdate("UPDATE employee", string.Format("WHERE emp_id = '{0}'", SqlQuote(xdata.Empid))));

							Symix.Write(xdata, "T1", "Funct 1", rStmt);
							// The J6 write happens only when the frame carried a department.
							if (xdata.Dept != string.Empty)
								Symix.Write(xdata, "J6", "Funct 1A", rStmt);

							helper.Clear();
							helper.Add("emp_id", empStmt.fetch("emp_id"));
							helper.Add("date", xdata.Date);
							helper.Add("shift", m_shift);
							helper.Add("workcenter", m_wcntr);
							helper.Add("direct", rStmt.tfetch("direct"));
							helper.Add("jobclass", m_jc);
							helper.Add("stime", m_btime);
							helper.Add("etime", m_etime);
							// Opens the time record for this sign-in. ProcOut later finds it by
							// emp_id, this same date and shift, and sets its end.
							upStmt.DoSQL(helper.BuildInsert("INSERT INTO data"));

							// Every work center in the group is then put on today's schedule for
							// this employee, as in the branch above.
							bool more = rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE group_name = '{0}'", SqlQuote(m_wcntr)));
							while (more) {
								helper.Clear();
								helper.Add("emp_id", empStmt.fetch("emp_id"));
								helper.Add("date", xdata.Date.Date);
								helper.Add("shift", m_shift);
								helper.Add("workcenter", rStmt.fetch("workcenter"));
								upStmt.DoSQL(helper.BuildInsert("INSERT INTO schedule"));
								more = rStmt.dbSkip();
							}

						} else
							m_line = string.Format("EWork Center <{0}> is not valid!", m_wcntr);
					} else
						m_line = string.Format("EShift <{0}> is not valid!% You must specify a valid shift code.", m_shift);

					break;
					// Lunch Enter
				case "2":
					// Lunch and break are allowed only while the stored sign-in is on the frame's
					// day: signed in today means signed in, an earlier day means signed out.
					if (empStmt.dtfetch("date").Date >= xdata.Date.Date) {
						Symix.Write(xdata, "T3", "Funct 2", null);
						m_line = string.Format("Y{0}% Have a nice LUNCH!", m_empName);
					} else
						m_line = "EYou are not signed in!";
					break;
					// Break Enter
				case "3":
					if (empStmt.dtfetch("date").Date >= xdata.Date.Date) {
						Symix.Write(xdata, "T5", "Funct 3", null);

						m_line = string.Format("Y{0}% Have a nice BREAK!", m_empName);
					} else
						m_line = "EYou are not signed in!";
					break;
					// Manitain Login
				case "4":
					// Unlike lunch and break, this compares full timestamps, so a stored sign-in
					// earlier on the same day still allows a manual login.
					if (empStmt.dtfetch("date") >= xdata.Date)
						m_line = "EYou are already signed in!";
					else {
						// Manual login reads the work center at 44-49, a different column from
						// sign-in.
						m_wcntr = data.Substring(44, 6);
						// Four asterisks take the default time of the employee's own shift.
						s3.DoSQL(string.Format("SELECT * FROM shifts WHERE shift = '{0}'", SqlQuote(empStmt.fetch("shift"))));
						int m_btime = data.Substring(34, 4) == "****" ? s3.ifetch("stime") : MyConvert.ToInt32(data.Substring(34, 2)) * 100 + MyConvert.ToInt32(data.Substring(36, 2));

						// End hours of 24 or more wrap to the next day's clock: "2530" gives
						// 1*100+30 = 130. Hour and minute are parsed before the asterisk check
						// decides whether they are used.
						int m_hr = MyConvert.ToInt32(data.Substring(39, 2));
						int m_min = MyConvert.ToInt32(data.Substring(41, 2));
						if (m_hr >= 24)
							m_hr -= 24;

						int m_etime = data.Substring(39, 4) == "****" ? s3.ifetch("etime") : m_hr * 100 + m_min;
						helper.Clear();
						helper.Add("date", xdata.Date);
						// Stored with shift "MI" and direct false. ProcOut later uses this shift
						// code as part of the key when it closes the record.
						helper.Add("shift", "MI");
						helper.Add("workcenter", m_wcntr);
						helper.Add("direct", false);
						helper.Add("stime", m_btime);
						helper.Add("etime", m_etime);
						upStmt.DoSQL(helper.BuildUpdate("UPDATE employee", string.Format("WHERE emp_id = '{0}'", SqlQuote(xdata.Empid))));

						Symix.Write(xdata, "T7", "Funct 4", null);
						// helper is not cleared, so the data row gets every field of the employee
						// update plus emp_id.
						helper.Add("emp_id", empStmt.fetch("emp_id"));
						upStmt.DoSQL(helper.BuildInsert("INSERT INTO data"));
					}

					break;
			}

			// Check for Unread Messages
			if (m_line == "Y") {
				// The greeting depends on the count of unread messages: 0 gives "Y<name>% Hi, how
				// are you today?" and 3 gives "Y<name>% 3 new messages for you!".
				rStmt.DoSQL(string.Format("SELECT COUNT(*) AS cnt FROM empmsgs WHERE sent_to = '{0}' and read_date IS NULL", SqlQuote(xdata.Empid)));
				int cnt = rStmt.ifetch("cnt");
				if (cnt == 0)
					m_line = "% Hi, how are you today?";
				else
					m_line = string.Format("% {0} new messages for you!", cnt);

				m_line = string.Format("Y{0}{1}", m_empName, m_line);
			}

			rStmt.Close();
			s3.Close();
			upStmt.Close();
		}

		/// <summary>
		/// Records leaving work or a break. The "E" set first is a marker: sign-out, machine exit
		/// and unknown subtypes leave it, so the tail below decides the reply and closes the time
		/// record. Lunch and break exits set their own Y reply and skip that tail.
		/// </summary>
		void ProcOut(string data) {
			m_line = "E";
			switch (m_subtype) {
					// Sign Out
				case "1":
					// The sign-out frame carries the department at 31-33, and the J7 write happens
					// only when it is not blank.
					xdata.Dept = data.Substring(31, 3).ToUpper().Trim();
					Symix.Write(xdata, "T2", "Funct 5", null);
					if (xdata.Dept != string.Empty)
						Symix.Write(xdata, "J7", "Funct 5A", null);
					break;
					// Lunch Exit
				case "2":
					Symix.Write(xdata, "T4", "Funct 6", null);
					m_line = string.Format("Y{0}% Did you have a pleasant LUNCH?", m_empName);
					break;
					// Break Exit
				case "3":
					Symix.Write(xdata, "T6", "Funct 7", null);
					m_line = string.Format("Y{0}% Was your BREAK enjoyable?", m_empName);
					break;
					// Machine Exit
				case "4":
					Symix.Write(xdata, "T8", "Funct 8", null);
					break;
			}

			if (m_line.StartsWith("E")) {
				// A stored sign-in on a day before the frame's means there is no open sign-in, so
				// the reply just confirms the employee is signed out.
				if (empStmt.dtfetch("date").Date < xdata.Date.Date) {
					m_line = string.Format("Y{0}% You are signed out!", m_empName);
				} else {
					SqlStmt upStmt = new SqlStmt(mConn);
					// Closes the open time record matched by emp_id, the stored sign-in timestamp
					// and the shift, setting its end to the frame time in ODBC {ts} form. The
					// employee's etime is updated only when DoSQL reports success for that update.
					if (upStmt.DoSQL(string.Format("UPDATE data SET etime = {{ts '{0}'}} WHERE emp_id = '{1}' and date = {{ts '{2}'}} and shift = '{3}'", xdata.Date.ToString(DATE_TIME_STR), SqlQuote(xdata.Empid), empStmt.dtfetch("date").ToString(DATE_TIME_STR), SqlQuote(empStmt.fetch("shift"))))) {
						upStmt.DoSQL(string.Format("UPDATE employee SET etime = {{ts '{0}'}} WHERE emp_id = '{1}'", xdata.Date.ToString(DATE_TIME_STR), SqlQuote(xdata.Empid)));
						m_line = string.Format("Y{0}% Bye, hope to see you soon.", m_empName);
					} else
						m_line = "EIt seems you did not sign in!?!";

					upStmt.Close();
				}

			}
		}

		void InsertAtSign() {
			m_download[m_download.Count -1] = m_download[m_download.Count -1].Insert(m_station.Length + 1, "@");
		}

		/// <summary>
		/// Message functions: subtype 1 shows unread messages, 2 shows read ones again, 3 sends one
		/// message and 4 sends a message to every employee.
		/// </summary>
		void ProcF1(string data) {
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt rStmt2 = new SqlStmt(mConn);
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);

			m_line = string.Empty;

			switch (m_subtype) {
				case "1":
				case "2":
					// This local hides the field m_type and holds "New" or "Old" for the headings
					// only.
					string m_type = string.Empty;
					if (m_subtype == "1")
						m_type = "New";
					else
						m_type = "Old";

					AddToDownload("{0}/2{1} Messages for {2} {3}:%0D%0D/",
								  m_station,
								  m_type,
								  empStmt.fetch("first_name"),
								  empStmt.fetch("last_name"));

					int m_lowid = 0;
					string m_query = string.Empty;
					if (m_subtype == "2") {
						// Old messages show only the last seven rows counted. With 10 read
						// messages m_lowid is 3, so rows 1-3 are skipped and rows 4-10 are shown.
						rStmt.DoSQL(string.Format("SELECT COUNT(*) AS cnt FROM empmsgs WHERE sent_to = '{0}' and read_date IS NOT NULL", SqlQuote(xdata.Empid)));
						m_lowid = Math.Max(rStmt.ifetch("cnt") - 7, 0);

						m_query = "SELECT * FROM empmsgs WHERE sent_to = '{0}' AND read_date IS NOT NULL";
					} else
						m_query = "SELECT * FROM empmsgs WHERE sent_to = '{0}' AND read_date IS NULL";

					int cnt = 0;
					bool more = rStmt.DoSQL(string.Format(m_query, SqlQuote(xdata.Empid)));
					while (more) {
						cnt++;
						// A row past m_lowid+7 ends the loop. For new messages that eighth row
						// adds a hint line, and because the shown messages are marked read, the
						// next F1 shows the following seven.
						if (cnt > m_lowid) {
							if (cnt > m_lowid + 7) {
								if (m_subtype == "1")
									AddToDownload("{0}/Use F1 again to view remaing new messages available./", m_station);
								break;
							}

							string m_from;
							if (rStmt2.DoSQL(string.Format("SELECT * FROM employee WHERE emp_id = '{0}'", SqlQuote(rStmt.fetch("sent_from")))))
								m_from = string.Format("{0} {1}", rStmt2.fetch("first_name"), MaxLength(rStmt2.fetch("last_name"), 0, 20));
							else {
								// A sender not found in the employee table prints as 20 spaces.
								m_from = new string(' ', 20);
							}


							AddToDownload("{0}/FROM:{1} {2} DATE:{3} TIME:{4}%0D/",
										  m_station,
										  rStmt.fetch("sent_from"),
										  m_from,
										  SpecialDate(rStmt, "sent_date"),
										  rStmt.dtfetch("sent_date").ToString("HH:mm"));
							AddToDownload("{0}/%09<{1}>%0D%0D/",
											m_station,
											rStmt.fetch("message"));

							rStmt2.DoSQL("SELECT IDENT_CURRENT ('download') AS ident");
							rStmt2.ifetch("ident");
							helper.Clear();
							helper.Add("read_date", xdata.Date);
							// Each shown message gets read_date set to the frame time, even one
							// already read. This is what moves a message from the new list to the
							// old one.
							rStmt2.DoSQL(helper.BuildUpdate("UPDATE empmsgs", string.Format("WHERE id = {0}", rStmt.ifetch("id"))));
						}

						more = rStmt.dbSkip();
					}

					// cnt counts every row returned, including skipped ones, so any returned row
					// leads to InsertAtSign on the last line added. With no rows, the no-messages
					// line is added with its "@" already in place.
					if (cnt > 0)
						InsertAtSign();
					else
						AddToDownload("{0}/@%09No {1} Messages.%0D/", m_station, m_type);

					break;
				case "3":
					// Send: recipient id at 31-34 and 35 characters of text at 36-70. Slashes
					// become backslashes, as in SpecialDate, so the text holds no "/" like the
					// ones that separate fields in download lines.
					string m_toempid = data.Substring(31, 4);
					if (rStmt.DoSQL(string.Format("SELECT * FROM employee WHERE emp_id = '{0}'", SqlQuote(m_toempid)))) {
						string msg = data.Substring(36, 35).Replace("/", "\\");
						helper.Clear();
						helper.Add("sent_from", xdata.Empid);
						helper.Add("sent_date", xdata.Date);
						helper.Add("sent_to", m_toempid);
						helper.Add("message", msg);
						rStmt.DoSQL(helper.BuildInsert("INSERT INTO empmsgs"));
					} else
						m_line = string.Format("EEmployee ID <{0}> does not exist.", m_toempid);

					break;
				case "4":
					// Broadcast: text at 31-65, with one row per employee, the sender included.
					string bmsg = data.Substring(31, 35).Replace("/", "\\");
					more = rStmt.DoSQL("SELECT emp_id FROM employee");
					while (more) {
						helper.Clear();
						helper.Add("sent_from", xdata.Empid);
						helper.Add("sent_date", xdata.Date);
						helper.Add("sent_to", rStmt.fetch("emp_id"));
						helper.Add("message", bmsg);
						rStmt2.DoSQL(helper.BuildInsert("INSERT INTO empmsgs"));

						more = rStmt.dbSkip();
					}
					break;
			}

			// Cases that set no error, and unknown subtypes, get the generic Y reply.
			if (m_line == string.Empty)
				m_line = string.Format("Y{0}% Message function executed.", m_empName);

			rStmt.Close();
			rStmt2.Close();
		}

		/// <summary>
		/// Formats one line and appends it to the current download list; callers ignore the
		/// returned copy.
		/// </summary>
		string AddToDownload(string cmd, params object[] args) {
			string buffer = string.Format(cmd, args);
			m_download.Add(buffer);
			return buffer;
		}

		/// <summary>
		/// Shows the sender's work schedule, choosing the view by whether the stored sign-in is
		/// current.
		/// </summary>
		void ProcF2(string data) {
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt mStmt = new SqlStmt(mConn);

			AddToDownload("{0}/2Work Schedule for {1} {2}:%0D%0D/",
						  m_station,
						  empStmt.fetch("first_name"),
						  empStmt.fetch("last_name"));

			// Not signed in now means the stored date is another day, or its HHMM end time is
			// before MyConvert.HrMin of the frame. The screen then lists today's schedule rows
			// whose shift ends after the frame time; otherwise the signed-in view below is used.
			if (((xdata.Date.Date != empStmt.dtfetch("date").Date) || (empStmt.ifetch("etime") < MyConvert.HrMin(xdata.Date)))) {
				bool more = rStmt.DoSQL(string.Format("SELECT * FROM schedule, shifts WHERE shifts.shift = schedule.shift and emp_id = '{0}' and (date = {{d '{1}'}}) and shifts.etime > {2}",
													  SqlQuote(xdata.Empid),
													  xdata.Date.ToString(DATE_STR),
													  MyConvert.HrMin(xdata.Date)));
				if (more) {
					AddToDownload("{0}/Date:{1}%09%09Shift:{2}%09Start:{3}%09Finish:{4}%0D%0D/",
								  m_station,
								  SpecialDate(xdata.Date),
								  rStmt.fetch("shift"),
								  rStmt.ifetch("stime").ToString("00:00"),
								  rStmt.ifetch("etime").ToString("00:00"));

					// Only the first schedule row is tested. If the frame time falls inside its
					// shift window, the employee is asked to log in.
					if (((xdata.Date.Date >= rStmt.dtfetch("date").Date) && (xdata.Date.TimeOfDay <= MyConvert.HrMinToTS(rStmt.ifetch("etime"))) && (xdata.Date.TimeOfDay >= MyConvert.HrMinToTS(rStmt.ifetch("stime"))))) {
						AddToDownload("{0}/Please log in {1}. This is your schedule for today:%0D/", m_station, empStmt.fetch("first_name"));
					}

					// Line text for one work center. This local hides the field m_line, which gets
					// the reply at the end.
					string m_line;
					while (more) {
						// The join finds the schedule row for the job currently mounted on that
						// work center. When none exists, the MO:none placeholder is used.
						if (!mStmt.DoSQL(string.Format("SELECT * FROM workcntr, workschd WHERE workcntr.workcenter = '{0}' and workcntr.workcenter = workschd.workcenter and  workcntr.mfg_root = workschd.mfg_root and workcntr.mfg_proc = workschd.mfg_proc", SqlQuote(rStmt.fetch("workcenter")))))
							m_line = NO_MO_LINE;
						else
							m_line = string.Format("%09MO:{0}.{1} {2}", mStmt.fetch("mfg_root"), mStmt.fetch("mfg_proc"), mStmt.fetch("status"));

						AddToDownload("{0}/%09Work Center:{1}{2}%09{3} {4}%0D/",
						              m_station,
						              rStmt.fetch("workcenter"),
						              m_line,
						              mStmt.fetch("machine"),
						              mStmt.fetch("descript"));

						more = rStmt.dbSkip();
					}
				} else {
					AddToDownload("{0}/%09No schedule found.%0D/", m_station);
				}
			} else {
				// Signed-in view: the stored shift and the main work center from the employee row
				// come first.
				AddToDownload("{0}/Date:{1}%09%09Shift:{2}%09Start:{3}%09Finish:{4}%0D%0D/",
							  m_station,
							  SpecialDate(empStmt, "date"),
							  empStmt.fetch("shift"),
							  empStmt.ifetch("stime").ToString("00:00"),
							  empStmt.ifetch("etime").ToString("00:00"));
				bool mf = mStmt.DoSQL(string.Format("SELECT * FROM workcntr, workschd WHERE workcntr.workcenter = '{0}' and workcntr.workcenter = workschd.workcenter and  workcntr.mfg_root = workschd.mfg_root and workcntr.mfg_proc = workschd.mfg_proc",
				                            SqlQuote(empStmt.fetch("workcenter"))));
				string sline;
				if(!mf)
					sline = NO_MO_LINE;
				else
					sline = string.Format("%09MO:{0}.{1} {2}", mStmt.fetch("mfg_root"), mStmt.fetch("mfg_proc"), mStmt.fetch("status"));

				AddToDownload("{0}/MAIN:%09Work Center:{1}{2}%09{3} {4}%0D/",
							  m_station,
							  empStmt.fetch("workcenter"),
							  sline,
							  mStmt.fetch("machine"),
							  mStmt.fetch("descript"));

				// Then come the rest of today's schedule rows for this employee.
				bool more = rStmt.DoSQL(string.Format("SELECT * FROM schedule, shifts WHERE shifts.shift = schedule.shift and emp_id = '{0}' and (date = {{d '{1}'}})",
													  SqlQuote(xdata.Empid),
													  xdata.Date.ToString(DATE_STR)));
				while (more) {
					// Skips the main work center already shown. A work center with no matching
					// schedule shows MO:none.
					if ((rStmt.fetch("workcenter") != empStmt.fetch("workcenter")) && (rStmt.fetch("shift") == empStmt.fetch("shift"))) {
						if (mStmt.DoSQL(string.Format("SELECT * FROM workcntr, workschd WHERE workcntr.workcenter = '{0}' and workcntr.workcenter = workschd.workcenter and  workcntr.mfg_root = workschd.mfg_root and workcntr.mfg_proc = workschd.mfg_proc",
				                                      SqlQuote(rStmt.fetch("workcenter")))))
							sline = string.Format("%09MO:{0}.{1} {2}",
						        	     mStmt.fetch("mfg_root"),
			                        	 mStmt.fetch("mfg_proc"),
		        	                    mStmt.fetch("status"));
						else
							sline = NO_MO_LINE;
						AddToDownload("{0}/%09Work Center:{1}{2}%09{3} {4}%0D/",
						              m_station,
						              rStmt.fetch("workcenter"),
						              sline,
						              mStmt.fetch("machine"),
						              mStmt.fetch("descript"));

					}

					more = rStmt.dbSkip();
				}
			}

			// The header line is always added first, so the list is never empty here.
			InsertAtSign();
			m_line = string.Format("Y{0}% Schedule function executed.", m_empName);

			rStmt.Close();
			mStmt.Close();
		}

		/// <summary>
		/// Asks the counter hardware for a machine's count. The last three characters of the
		/// machine id, zero-padded on the left, follow the command letter, so machine "M105" with
		/// "X" sends "X105\r". A null answer counts as 0.
		/// </summary>
		int GetCounts(string m_mach, string m_type) {
			int m_ast = 0;

			m_mach = MyConvert.Right(m_mach, 3).PadLeft(3, '0');

			CountData result = m_optoHandler.PushCommand(m_type + m_mach + "\r");
			if (result != null) m_ast = result.Count;

			return m_ast;
		}

		/// <summary>
		/// Machine schedule screens: subtype 1 lists one work center's schedule by priority, and
		/// subtype 2 lists the active job on each work center of its group. Reading counters here
		/// also records work data and advances the schedule counts.
		/// </summary>
		void ProcF3(string data) {
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt mStmt = new SqlStmt(mConn);
			SqlStmt upStmt = new SqlStmt(mConn);

			m_line = string.Format("Y{0}% Machine schedule function executed.", m_empName);

			// The work center is the rest of the frame from column 31, not a fixed width.
			string m_wcntr = data.Substring(31);
			int m_ocount;
			int m_ast;

			switch (m_subtype) {
				case "1":
					if (!rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						m_line = string.Format("EWork center <{0}> not found!", m_wcntr);
						break;
					}

					AddToDownload("{0}/2Work Center {1} Schedule - {2} {3}%0D%0D/",
								  m_station,
								  m_wcntr,
								  rStmt.fetch("machine"),
								  rStmt.fetch("descript"));


					if (rStmt.fetch("mfg_root") == string.Empty)
						AddToDownload("{0}/%09No job active.%0D%0D/", m_station);
					else {
						AddToDownload("{0}/%09Current Job:{1}   Process:{2}%0D%0D/",
									  m_station,
									  rStmt.fetch("mfg_root"),
									  rStmt.fetch("mfg_proc"));
					}

					int pcnt = 1;
					bool more = mStmt.DoSQL(string.Format("SELECT * FROM workschd, jobe WHERE workschd.workcenter = '{0}' and workschd.mfg_root = jobe.mfg_root ORDER BY priority", SqlQuote(m_wcntr)));
					if (more) {
						AddToDownload("{0}/ P# MO Number PR     Qty     Done   Diameter  Comments                 ***%0D/", m_station);
					}
					while (more) {
						// Only the schedule row of the job mounted on this work center reads the
						// counter. Its count is logged as work data and added to both act_count
						// and tot_count, whatever the status.
						if (rStmt.fetch("mfg_root") == mStmt.fetch("mfg_root") && rStmt.fetch("mfg_proc") == mStmt.fetch("mfg_proc")) {
							m_ocount = GetCounts(rStmt.fetch("machine"), "X");

							AddWorkData(m_ocount, mStmt.fetch("status"), mStmt.fetch("reason"), mStmt, rStmt, false);

							m_ast = mStmt.ifetch("act_count");
							m_ast += m_ocount;

							string query = string.Format("UPDATE workschd SET tot_count = tot_count + {0}, act_count = {1} WHERE id = {2}",
										  m_ocount,
										  m_ast,
										  mStmt.ifetch("id"));
	                        Global.messLog.Flush(query);
							upStmt.DoSQL(query);
						} else {
							m_ast = mStmt.ifetch("act_count");
						}

						// The Done column is MyConvert.CalcWeight of the accumulated count. Rows
						// not mounted use their stored act_count.
						double m_done = MyConvert.CalcWeight(m_ast, rStmt, mStmt);
						string m_comments = mStmt.fetch("comments");

						// Blank comments fall back to the reason text, and either one is cut to 24
						// characters.
						if (m_comments == string.Empty)
							m_comments = mStmt.fetch("reason");

						m_comments = MyConvert.Left(m_comments, 24);
						string m_line = string.Format("{0}  {1}.{2} {3} {4}  {5}    {6} {7}",
										   MyConvert.Right(pcnt.ToString(), 3),
										   mStmt.fetch("mfg_root"),
										   mStmt.fetch("mfg_proc"),
										   MyConvert.Right(mStmt.fetch("qty_tot"), 8),
										   MyConvert.Right(m_done.ToString("######0"), 7),
										   MyConvert.Right(mStmt.dfetch("diameter").ToString("##0.0000"), 7),
										   m_comments,
										   mStmt.fetch("status"));
						AddToDownload("{0}/{1}%0D/", m_station, m_line);

						pcnt++;
						more = mStmt.dbSkip();
					}

					// pcnt starts at 1, so if it is still 1 the query returned no rows.
					if (pcnt == 1)
						AddToDownload("{0}/%09No schedule found.%0D/", m_station);

					InsertAtSign();
					break;
				case "2":
					if (!rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						m_line = string.Format("EWork center <{0}> not found!", m_wcntr);
						break;
					}

					m_wcntr = rStmt.fetch("group_name");
					AddToDownload("{0}/2Display Active Jobs on Work Center Group {1}%0D%0D/", m_station, m_wcntr);
					more = rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcntr.group_name = '{0}' ORDER BY workcenter", SqlQuote(m_wcntr)));

					if (more)
						AddToDownload("{0}/ P# MO Number PR     Qty    Done   Alloy   Dia. Comments                 ***%0D/", m_station);

					while (more) {
						string m_line;
						// A work center with no mounted MO prints as inactive and reads no
						// counter.
						if (rStmt.fetch("mfg_root") == string.Empty)
							m_line = string.Format("{0} - Inactive - ", rStmt.fetch("workcenter"));
						else {
							m_ocount = GetCounts(rStmt.fetch("machine"), "X");

							if (mStmt.DoSQL(string.Format("SELECT * FROM workschd, jobe WHERE workschd.workcenter = '{0}' and workschd.mfg_root = '{1}' and workschd.mfg_proc = '{2}' and workschd.mfg_root = jobe.mfg_root",
														  SqlQuote(rStmt.fetch("workcenter")),
														  SqlQuote(rStmt.fetch("mfg_root")),
														  SqlQuote(rStmt.fetch("mfg_proc"))))) {
								AddWorkData(m_ocount, mStmt.fetch("status"), mStmt.fetch("reason"), mStmt, rStmt, false);

								m_ast = mStmt.ifetch("act_count");
								// Here the counter adds to act_count only while the status starts
								// with A, while tot_count and count always grow by it.
								if (mStmt.fetch("status").StartsWith("A"))
									m_ast += m_ocount;

								upStmt.DoSQL(string.Format("UPDATE workschd SET tot_count = tot_count + {0}, act_count = {1}, count = count + {0} WHERE id = {2}", m_ocount, m_ast, mStmt.ifetch("id")));

								double m_done = MyConvert.CalcWeight(m_ast, rStmt, mStmt);
								string m_comments = mStmt.fetch("comments");

								if (m_comments == string.Empty)
									m_comments = mStmt.fetch("reason");

								m_comments = MyConvert.Left(m_comments, 24);

								m_line = string.Format("{0}  {1}.{2} {3} {4}  {5}    {6} {7}",
								                       mStmt.fetch("workcenter"),
								                       mStmt.fetch("mfg_root"),
								                       mStmt.fetch("mfg_proc"),
								                       MyConvert.Right(mStmt.fetch("qty_tot"), 8),
								                       MyConvert.Right(m_done.ToString("######0"), 7),
													   MyConvert.Right(mStmt.dfetch("diameter").ToString("##0.0000"), 7),
								                       m_comments,
								                       mStmt.fetch("status"));
							} else {
								// The work center points at an MO with no schedule row, so the
								// line shows blank columns and a warning.
								m_line = string.Format("{0}  {1}.{2} {3} {4}  {5}    {6}",
								                       rStmt.fetch("workcenter"),
								                       rStmt.fetch("mfg_root"),
								                       rStmt.fetch("mfg_proc"),
								                       MyConvert.Right("", 8),
								                       MyConvert.Right("", 7),
								                       MyConvert.Right("", 7),
								                       "Warning Job Deleted");
							}
						}

						AddToDownload("{0}/{1}%0D/",
						              m_station,
						              m_line);

						more = rStmt.dbSkip();
					}
					InsertAtSign();
					break;
			}

			upStmt.Close();
			rStmt.Close();
			mStmt.Close();
		}

		/// <summary>
		/// Writes one workdata row that runs from the schedule row's start to the frame time, with
		/// the count and its weight. Nothing is written when the count is 0 or less unless
		/// alwaysAdd is set. ChkMTime runs first and may move xdata.Date, and that change stays for
		/// the rest of the frame.
		/// </summary>
		void AddWorkData(int m_ocount, string status, string reason, SqlStmt stmtSchd, SqlStmt stmtCntr, bool alwaysAdd) {
			if (m_ocount > 0 || alwaysAdd) {
				SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
				SqlStmt rStmt = new SqlStmt(mConn);

				ChkMTime(stmtSchd);

				helper.Clear();
				helper.Add("workcenter", stmtCntr.fetch("workcenter"));
				helper.Add("mfg_root", stmtCntr.fetch("mfg_root"));
				helper.Add("mfg_proc", stmtCntr.fetch("mfg_proc"));

				helper.Add("sdate", stmtSchd.dtfetch("sdate").Date);
				helper.Add("stime", stmtSchd.ifetch("stime"));

				helper.Add("edate", xdata.Date.Date);
				helper.Add("etime", MyConvert.HrMin(xdata.Date));
				helper.Add("status", status);
				helper.Add("count", m_ocount);

				double m_wts = MyConvert.CalcWeight(m_ocount, stmtCntr, stmtSchd);
				helper.Add("weight", m_wts);
				helper.Add("reason", reason);
				rStmt.DoSQL(helper.BuildInsert("INSERT INTO workdata"));

				rStmt.Close();
			}
		}

		/// <summary>
		/// Pulls the frame time forward to the schedule start when the frame comes before it, so a
		/// row's end never precedes its start. Because &amp;&amp; binds tighter than ||, the test
		/// reads: an earlier day, or the same day with an earlier time of day.
		/// </summary>
		void ChkMTime(NorleRio.SqlStmt stmt) {
			if (((xdata.Date.Date < stmt.dtfetch("sdate").Date)) || ((xdata.Date.Date == stmt.dtfetch("sdate").Date)) && (new TimeSpan(xdata.Date.Hour, xdata.Date.Minute, xdata.Date.Second) < MyConvert.HrMinToTS(stmt.ifetch("stime"))))
				xdata.Date = stmt.dtfetch("sdate").Date + MyConvert.HrMinToTS(stmt.ifetch("stime"));
		}

		/// <summary>
		/// Moves the open-shift start back to the frame time when the frame is earlier; a later
		/// frame leaves it unchanged.
		/// </summary>
		void ChkOSTime() {
			if (((xdata.Date.Date < m_osdate.Date)) || ((xdata.Date.Date == m_osdate.Date)) && (new TimeSpan(xdata.Date.Hour, xdata.Date.Minute, xdata.Date.Second) < MyConvert.HrMinToTS(m_ostime))) {
				m_osdate = xdata.Date.Date;
				m_ostime = MyConvert.HrMin(xdata.Date);
			}
		}

		/// <summary>
		/// Looks up the reason text for a status code in the reasons table. D99, when not listed
		/// there, takes 35 characters of free text from the frame at 41-75. Any other unlisted code
		/// gets "Code Not Defined.".
		/// </summary>
		string GetReasonFromStatus(string status, string data) {
			string rstr;
			SqlStmt mStmt = new SqlStmt(mConn);
			if (mStmt.DoSQL(String.Format("SELECT * FROM reasons WHERE code = '{0}'", SqlQuote(status))))
				rstr = mStmt.fetch("reason");
			else if (status == "D99")
				rstr = data.Substring(41, 35);
			else
				rstr = "Code Not Defined.";

			mStmt.Close();
			return rstr;
		}

		/// <summary>
		/// Machine functions: subtype 1 mounts a new MO on a work center, 2 sets a down or running
		/// status, 5 completes the mounted job and 6 ends a given job. Each case first finds the
		/// work center row in rStmt.
		/// </summary>
		void ProcF4(string data) {
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt mStmt = new SqlStmt(mConn);
			SqlStmt upStmt = new SqlStmt(mConn);

			string m_wcntr;
			string m_moroot, m_moproc;
			int m_schdid, m_ofrom;
			bool gotjob;

			switch (m_subtype) {
				case "1":
					// Frame columns: work center 31-36, MO root 38-45 and MO process 50-51.
					m_wcntr = data.Substring(31, 6);
					if (!rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						m_line = string.Format("EWork Center <{0}> not found!", m_wcntr);
						break;
					}

					m_moroot = data.Substring(38, 8);
					m_moproc = data.Substring(50, 2);

					m_schdid = -1;
					gotjob = true;

					if (!mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'", SqlQuote(m_wcntr), SqlQuote(m_moroot), SqlQuote(m_moproc)))) {
						// When the job is not scheduled on the work center itself, a row scheduled
						// on the work center's group name is copied. The copy is a new row for
						// this work center with priority 999 and zero counts, and its id comes
						// from IDENT_CURRENT.
						if (!mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'", SqlQuote(rStmt.fetch("group_name")), SqlQuote(m_moroot), SqlQuote(m_moproc)))) {
							m_line = string.Format("EMO <{0} {1}>% Not scheduled on {2}.", m_moroot, m_moproc, m_wcntr);
							gotjob = false;
						} else {
							helper.Clear();
							helper.Add("workcenter", m_wcntr);
							helper.Add("priority", 999);
							helper.Add("mfg_root", m_moroot);
							helper.Add("mfg_proc", m_moproc);
							helper.Add("coating", mStmt.fetch("coating"));
							helper.Add("lub", mStmt.fetch("lub"));
							helper.Add("temp", mStmt.fetch("temp"));
							helper.Add("diameter", mStmt.dfetch("diameter"));
							helper.Add("package", mStmt.fetch("package"));
							helper.Add("tolerance", mStmt.dfetch("tolerance"));
							helper.Add("strand", mStmt.dfetch("strand"));
							helper.Add("qty_tot", mStmt.dfetch("qty_tot"));
							helper.Add("comments", mStmt.fetch("comments"));
							helper.Add("act_count", 0);
							helper.Add("tot_count", 0);
							helper.Add("count", 0);
							string query = helper.BuildInsert("INSERT INTO workschd");
			                Global.messLog.Flush("New job {0}", query);
							upStmt.DoSQL(query);
							upStmt.DoSQL("SELECT IDENT_CURRENT ('workschd') AS ident");
							m_schdid = upStmt.ifetch("ident");
						}
					}

					if (gotjob) {
						// For an existing schedule row, the id comes from the lookup, before mStmt
						// is reused for a mounted job. For a copied row it was already set from
						// the new identity.
						if (m_schdid == -1)
							m_schdid = mStmt.ifetch("id");

						// The counter is read once, before either job is touched, so its count
						// belongs to the job being replaced, or to no job.
						m_ofrom = GetCounts(rStmt.fetch("machine"), "D");

						// There are three cases for the old count. A mounted job with a schedule
						// row is closed as C02, and a mounted job without one gets a C03 workdata
						// row. With no mounted job, the count is recorded as C04 only when it is
						// above zero.
						if (rStmt.fetch("mfg_root") != string.Empty) {
							if (mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'",
							                              SqlQuote(m_wcntr), SqlQuote(rStmt.fetch("mfg_root")),
							                              SqlQuote(rStmt.fetch("mfg_proc"))))) {
								string m_reason = "Complete - Ended by New Job.";
								AddWorkData(m_ofrom, "C02", m_reason, mStmt, rStmt, true);

								// act_count grows by the count only while the old job's status
								// starts with A; tot_count always does.
								int m_ast = mStmt.ifetch("act_count");
								if (mStmt.fetch("status").StartsWith("A"))
									m_ast += m_ofrom;

								helper.Clear();
								helper.Add("sdate", "null", false);
								helper.Add("stime", 0);
								helper.Add("status", "C02");
								helper.Add("tot_count", mStmt.dfetch("tot_count") + m_ofrom);
								helper.Add("act_count", m_ast);
								helper.Add("count", 0);
								helper.Add("reason", m_reason);
								upStmt.DoSQL(helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", mStmt.ifetch("id"))));

								Symix.Write(xdata, "J3", "Funct 9", rStmt);
								Symix.Write(xdata, "J4", "Funct 10", rStmt);
							} else {
								// ChkOSTime runs first so the row's start is not after the frame
								// time.
								ChkOSTime();

								helper.Clear();
								helper.Add("workcenter", rStmt.fetch("workcenter"));
								helper.Add("mfg_root", rStmt.fetch("mfg_root"));
								helper.Add("mfg_proc", rStmt.fetch("mfg_proc"));
								helper.Add("sdate", m_osdate.Date);
								helper.Add("stime", m_ostime);
								helper.Add("edate", xdata.Date.Date);
								helper.Add("etime", MyConvert.HrMin(xdata.Date));
								helper.Add("status", "C03");
								helper.Add("count", m_ofrom);
								// The weight here comes from the work center's conversion factor,
								// not from a schedule row.
								helper.Add("weight", MyConvert.CalcWeight(m_ofrom, rStmt.dfetch("conversion"), 1));
								helper.Add("reason", "Job was not ended by operator");
								upStmt.DoSQL(helper.BuildInsert("INSERT INTO workdata"));

								Symix.Write(xdata, "J3", "Funct 11", rStmt);
								Symix.Write(xdata, "J4", "Funct 12", rStmt);
							}
						} else {
							if (m_ofrom > 0) {
								ChkOSTime();

								helper.Clear();
								helper.Add("workcenter", rStmt.fetch("workcenter"));
								helper.Add("mfg_root", rStmt.fetch("mfg_root"));
								helper.Add("mfg_proc", rStmt.fetch("mfg_proc"));
								helper.Add("sdate", m_osdate.Date);
								helper.Add("stime", m_ostime);
								helper.Add("edate", xdata.Date.Date);
								helper.Add("etime", MyConvert.HrMin(xdata.Date));
								helper.Add("status", "C04");
								helper.Add("count", m_ofrom);
								helper.Add("weight", MyConvert.CalcWeight(m_ofrom, rStmt.dfetch("conversion"), 1));
								helper.Add("reason", "Residule counts between jobs");
								upStmt.DoSQL(helper.BuildInsert("INSERT INTO workdata"));

								Symix.Write(xdata, "J3", "Funct 13", rStmt);
								Symix.Write(xdata, "J4", "Funct 14", rStmt);
							}
						}

						// The new job's schedule row goes to set-up S01 starting now, and the work
						// center then points at the new MO. Both updates rely on m_schdid and on
						// rStmt's id from above.
						helper.Clear();
						helper.Add("sdate", xdata.Date.Date);
						helper.Add("stime", MyConvert.HrMin(xdata.Date));
						helper.Add("status", "S01");
						helper.Add("count", 0);
						helper.Add("reason", "Set-up Default");
						string query = helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", m_schdid));
                        Global.messLog.Flush("Set-up {0}", query);
						upStmt.DoSQL(query);

						helper.Clear();
						helper.Add("mfg_root", m_moroot);
						helper.Add("mfg_proc", m_moproc);

						string query2 = helper.BuildUpdate("UPDATE workcntr", string.Format("WHERE id = {0}", rStmt.ifetch("id")));
                        Global.messLog.Flush("Set {0}", query2);
						upStmt.DoSQL(query2);
						m_line = string.Format("Y{0}MO <{1} {2}>% On {3}.", m_empName, m_moroot, m_moproc, rStmt.fetch("descript"));
					}

					break;
				case "2":
					m_wcntr = data.Substring(31, 6);
					Global.messLog.Flush("Work center " + m_wcntr);
					if (rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						if (rStmt.fetch("mfg_root") == string.Empty)
							m_line = string.Format("EWork Center <{0}>% has not been assigned an MO.", m_wcntr);
						else {
							m_moroot = rStmt.fetch("mfg_root");
							m_moproc = rStmt.fetch("mfg_proc");

							// The status code is "D" plus the two characters at 38-39, so "05"
							// gives "D05".
							string m_sstatus = string.Format("D{0}", data.Substring(38, 2));
							string m_reason = GetReasonFromStatus(m_sstatus, data);

							if (!mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'", SqlQuote(m_wcntr), SqlQuote(m_moroot), SqlQuote(m_moproc))))
								m_line = string.Format("EMO <{0} {1}>% Not assigned to {2}.", m_moroot, m_moproc, m_wcntr);
							else {
								helper.Clear();
								// A row in S02 goes to A01 running and ignores the frame's code. A
								// row in S01 or any D status takes the frame's code and reason,
								// and other statuses stay as they are while the reply is still Y.
								// mStmt still holds the old status, so both tests see the value
								// from before either update.
								if (mStmt.fetch("status") == "S02") {
									helper.Add("status", "A01");
									helper.Add("reason", "Machine Running");
									upStmt.DoSQL(helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", mStmt.ifetch("id"))));
								}

								if ((mStmt.fetch("status") == "S01") || (mStmt.fetch("status").StartsWith("D"))) {
									helper.Add("status", m_sstatus);
									helper.Add("reason", m_reason);
									upStmt.DoSQL(helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", mStmt.ifetch("id"))));
								}

								m_line = string.Format("Y{0}MO <{1} {2}>% On {3}", m_empName, m_moroot, m_moproc, rStmt.fetch("descript"));
							}
						}
					} else
						m_line = string.Format("EWork Center <{0}> not found!", m_wcntr);

					break;
				case "5":
					// Completes the job mounted on the work center. The counter's count is logged
					// as C01 even when it is zero.
					m_wcntr = data.Substring(31, 6);
					if (!rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						m_line = string.Format("EWork Center <{0}> not found!", m_wcntr);
						break;
					}

					if (rStmt.fetch("mfg_root") == string.Empty)
						m_line = string.Format("EWork Center <{0}>% has not been assigned an MO.", m_wcntr);
					else {
						m_moroot = rStmt.fetch("mfg_root");
						m_moproc = rStmt.fetch("mfg_proc");

						if (!mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'", SqlQuote(m_wcntr), SqlQuote(m_moroot), SqlQuote(m_moproc))))
							m_line = string.Format("EMO <{0} {1}>% Not assigned to {2}.", m_moroot, m_moproc, m_wcntr);
						else {
							m_ofrom = GetCounts(rStmt.fetch("machine"), "X");
							string m_reason = "Complete - Ended by operator";

							AddWorkData(m_ofrom, "C01", m_reason, mStmt, rStmt, true);
							Symix.Write(xdata, "J3", "Funct 16", rStmt);

							int m_ast = mStmt.ifetch("act_count");
							if (mStmt.fetch("status").StartsWith("A"))
								m_ast += m_ofrom;

							helper.Clear();
							helper.Add("sdate", "null", false);
							helper.Add("stime", 0);
							helper.Add("status", "C01");
							helper.Add("tot_count", mStmt.ifetch("tot_count") + m_ofrom);
							helper.Add("act_count", m_ast);
							helper.Add("count", 0);
							helper.Add("reason", m_reason);
							upStmt.DoSQL(helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", mStmt.ifetch("id"))));

							helper.Clear();
							// Blanks of 8 and 2 characters clear the mounted MO; these are the
							// widths of the frame's root and process fields.
							helper.Add("mfg_root", "        ");
							helper.Add("mfg_proc", "  ");

							upStmt.DoSQL(helper.BuildUpdate("UPDATE workcntr", string.Format("WHERE id = {0}", rStmt.ifetch("id"))));
							m_line = string.Format("Y{0}MO <{1} {2}>% Completed on {3}", m_empName, m_moroot, m_moproc, rStmt.fetch("descript"));
						}
					}

					break;
				case "6":
					// Frame columns: work center 31-36, MO root 38-45, process 50-51, quantity
					// 52-62 kept to three decimals, location 63-72 and lot 73-82. xdata carries
					// these to the Symix.Write calls below.
					m_wcntr = data.Substring(31, 6);
					m_moroot = data.Substring(38, 8);
					m_moproc = data.Substring(50, 2);
					xdata.Qty = MyConvert.ToDouble(data.Substring(52, 11)).ToString("0.000");
					xdata.Scrap = MyConvert.ToDouble(data.Substring(52, 11)).ToString("0.000");
					xdata.Location = data.Substring(63, 10).Trim();
					xdata.Lot = data.Substring(73, 10).Trim();

					if (!rStmt.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter = '{0}'", SqlQuote(m_wcntr)))) {
						m_line = string.Format("EWork Center <{0}> not found!", m_wcntr);
						break;
					}

					// Unlike subtype 5, the job comes from the frame, but the work center's
					// mounted MO is still cleared below, whatever it was.
					if (!mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE workcenter = '{0}' and mfg_root = '{1}' and mfg_proc = '{2}'", SqlQuote(m_wcntr), SqlQuote(m_moroot), SqlQuote(m_moproc))))
						m_line = string.Format("EMO <{0} {1}>% Not assigned to {2}.", m_moroot, m_moproc, m_wcntr);
					else {
						m_ofrom = GetCounts(rStmt.fetch("machine"), "X");
						string m_reason = "End - Ended by operator";

						AddWorkData(m_ofrom, "E01", m_reason, mStmt, rStmt, true);
						Symix.Write(xdata, "J3", "Funct 18", rStmt);

						int m_ast = mStmt.ifetch("act_count");
						if (mStmt.fetch("status").StartsWith("A"))
							m_ast += m_ofrom;

						helper.Clear();
						helper.Add("sdate", "null", false);
						helper.Add("stime", 0);
						helper.Add("status", "E01");
						helper.Add("tot_count", mStmt.dfetch("tot_count") + m_ofrom);
						helper.Add("act_count", m_ast);
						helper.Add("count", 0);
						helper.Add("reason", m_reason);
						upStmt.DoSQL(helper.BuildUpdate("UPDATE workschd", string.Format("WHERE id = {0}", mStmt.ifetch("id"))));

						Symix.Write(xdata, "J4", "Funct 19", rStmt);

						helper.Clear();
						helper.Add("mfg_root", "        ");
						helper.Add("mfg_proc", "  ");

						upStmt.DoSQL(helper.BuildUpdate("UPDATE workcntr", string.Format("WHERE id = {0}", rStmt.ifetch("id"))));

						Symix.Write(xdata, "J3END", "Funct 20", rStmt);
						Symix.Write(xdata, "J4END", "Funct 21", rStmt);

						m_line = string.Format("Y{0}MO <{1} {2}>% Ended on {3}", m_empName, m_moroot, m_moproc, rStmt.fetch("descript"));
					}
					break;
			}

			upStmt.Close();
			rStmt.Close();
			mStmt.Close();
		}

		/// <summary>
		/// Builds one schedule line: process, work center, planned and done quantities rounded to
		/// whole numbers, status, and up to 35 characters of comments, or the reason when the
		/// comments are blank.
		/// </summary>
		string ProcFormat1(SqlStmt works, double m_dqty) {
			string comments = works.fetch("comments") == string.Empty ? works.fetch("reason") : MyConvert.MaxLength(works.fetch("comments"), 35);
			string buffer = string.Format("{0}/{1} {2} {3} -<Scheduled>-  {4} {5} {6}",
						  m_station,
						  works.fetch("mfg_proc"),
						  works.fetch("workcenter"),
						  works.dfetch("qty_tot").ToString("#####0"),
						  m_dqty.ToString("#####0"),
						  works.fetch("status"),
						  comments);
			return buffer;
		}

		string ProcFormat2(SqlStmt routee, double m_done, double m_done_prev, double m_out_prev) {
			// The total done for this operation is the schedule rows' sum plus the routing row's
			// qty_done. Available is what the previous operation finished plus qty_in, less what
			// it sent out and this total, e.g. 500 + 0 - 100 - 300 = 100.
			double m_total = m_done + routee.dfetch("qty_done");
			double m_avail = m_done_prev + routee.dfetch("qty_in") - m_out_prev - m_total;
			string buffer = string.Format("{0}/{1} {2}%09%09 Total: {3}     Available:{4}",
						  m_station,
						  routee.fetch("mfg_proc"),
						  routee.fetch("workcenter"),
						  m_total.ToString("#####0"),
						  m_avail.ToString("#####0"));
			return buffer;
		}

		/// <summary>
		/// Prints one routing operation and its schedule rows; an id of -1 means no such operation
		/// and prints nothing. It loads the routing row into the caller's rStmt and passes this
		/// operation's done total and qty_out back through the ref values for the next call.
		/// </summary>
		void DispProcLines(SqlStmt rStmt, int id, string m_moroot, ref double m_done_prev, ref double m_out_prev) {
			if (id != -1) {
				SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
				SqlStmt mStmt = new SqlStmt(mConn);
				SqlStmt mStmt2 = new SqlStmt(mConn);
				SqlStmt upStmt = new SqlStmt(mConn);

				rStmt.DoSQL(string.Format("SELECT * FROM routee WHERE id = {0}", id));
				bool more = mStmt.DoSQL(string.Format("SELECT * FROM workschd WHERE mfg_root = '{0}' and mfg_proc = '{1}' ORDER BY id", SqlQuote(m_moroot), SqlQuote(rStmt.fetch("mfg_proc"))));

				double m_done = 0;
				while (more) {
					int m_ast = mStmt.ifetch("act_count");
					mStmt2.DoSQL(string.Format("SELECT * FROM workcntr WHERE workcenter ='{0}'", SqlQuote(mStmt.fetch("workcenter"))));
					// As in ProcF3, only a schedule row whose job is mounted on its work center
					// reads the counter.
					if (mStmt2.fetch("mfg_root") == mStmt.fetch("mfg_root") && mStmt2.fetch("mfg_proc") == mStmt.fetch("mfg_proc")) {
						int m_ocount = GetCounts(mStmt2.fetch("machine"), "X");
						AddWorkData(m_ocount, mStmt.fetch("status"), mStmt.fetch("reason"), mStmt, mStmt2, false);
						if (mStmt.fetch("status").StartsWith("A"))
							m_ast += m_ocount;

						upStmt.DoSQL(string.Format("UPDATE workschd SET tot_count = tot_count + {0}, act_count = {1}, count = count + {0} WHERE id = {2}", m_ocount, m_ast, mStmt.ifetch("id")));
					}
					double m_dqty = MyConvert.CalcWeight(m_ast, mStmt2, mStmt);
					m_done += m_dqty;

					AddToDownload("{0}%0D/", ProcFormat1(mStmt, m_dqty));

					more = mStmt.dbSkip();
				}
				AddToDownload("{0}%0D/", ProcFormat2(rStmt, m_done, m_done_prev, m_out_prev));

				// These values are carried to the next operation's Available figure.
				m_done_prev = m_done + rStmt.dfetch("qty_done");
				m_out_prev = rStmt.dfetch("qty_out");

				rStmt.dbSkip();

				mStmt.Close();
				mStmt2.Close();
				upStmt.Close();
			}
		}

		/// <summary>
		/// A null column prints as "?" padded to eight characters, the width of a printed date.
		/// </summary>
		string SpecialDate(SqlStmt stmt, string colName) {
			string result;
			if(stmt.IsNull(colName)) {
				result = "?       ";
			} else {
				result = SpecialDate(stmt.dtfetch(colName));		
			}
			return result;
		}

		/// <summary>
		/// Prints a two-digit month, day and year separated by backslashes, because slashes
		/// separate fields in download lines.
		/// </summary>
		string SpecialDate(DateTime dt) {
			return dt.ToString(FOX_DATE_STR).Replace("/", "\\");
		}

		/// <summary>
		/// MO info for functions 6, 7 and 8, which share one screen: the job header, the requested
		/// operation's routing text, and then the previous, current and next operations with their
		/// schedule rows.
		/// </summary>
		void ProcF678(string data) {
			SqlStmt rStmt = new SqlStmt(mConn);
			SqlStmt mStmt = new SqlStmt(mConn);
			SqlStmt nStmt = new SqlStmt(mConn);

			// MO root at 31-38 and process at 43-44.
			string m_moroot = data.Substring(31, 8);
			string m_moproc = data.Substring(43, 2);

			Global.messLog.Flush(string.Format("ProcF678 job {0} proc {1}", m_moroot, m_moproc));

			if (rStmt.DoSQL(string.Format("SELECT * FROM jobe WHERE mfg_root = '{0}'", SqlQuote(m_moroot)))) {
				// m_buf is used twice: it opens both the routing page and the totals page.
				string m_fmt = " Job: {0}      Qty: {1}      Heat: {2}%0D%0A";
				string m_buf = string.Format(m_fmt,
							  MyConvert.Left(rStmt.fetch("mfg_root"),8),
							  rStmt.dfetch("qty_order").ToString("###,##0.000"),
							  MyConvert.Left(rStmt.fetch("heat"),12));
				
				
				AddToDownload("{0}/5{1}/", m_station, m_buf);
				AddToDownload("{0}/ C.O.O: {1}        ITEM: {2}%0D%0A/", 
							  m_station,
							  MyConvert.MaxLength(rStmt.fetch("ctry_orig"),15),
							  MyConvert.Left(rStmt.fetch("item"),15));

				int m_idprev = -1, m_idnow = -1, m_idnext = -1;
				// Walks the routing in mfg_proc order. Rows before the match keep overwriting
				// m_idprev, so it ends on the row just before; the first row after the match sets
				// m_idnext and stops the loop. With processes 10, 20, 30 and 40 and a request for
				// 20, the three ids are those of 10, 20 and 30.
				bool more = rStmt.DoSQL(string.Format("SELECT id, mfg_proc FROM routee WHERE mfg_root = '{0}' ORDER BY mfg_proc", SqlQuote(m_moroot)));
				while (more &&
					   (m_idnext == -1)) {
					if (rStmt.fetch("mfg_proc") == m_moproc)
						m_idnow = rStmt.ifetch("id");
					else if (m_idnow == -1)
						m_idprev = rStmt.ifetch("id");
					else
						m_idnext = rStmt.ifetch("id");

					more = rStmt.dbSkip();
				}

				rStmt.DoSQL(string.Format("SELECT * FROM routee WHERE id = {0}", m_idnow));

				AddToDownload("{0}/ Operation No: {1}    WC: {2}%0D%0A/",
							  m_station,
							  m_moproc,
							  rStmt.fetch("workcenter"));

				// Prints the fourteen routing text lines, rtext1 to rtext14, one per line.
				for (int j = 1; j <= 14; j++)
					AddToDownload("{0}/ {1}%0D/",
								  m_station,
								  rStmt.fetch("rtext" + j));

				AddToDownload("{0}/%0D/", m_station);
				AddToDownload("{0}/%0D/", m_station);
				AddToDownload("{0}/%0D/", m_station);

				AddToDownload("{0}/{1}/", m_station, m_buf);
				AddToDownload("{0}/P# WrkCtr%09%09    Qty   Done *** Comment%0D/", m_station);

				double m_done_prev = 0;
				double m_out_prev = 0;

				// The order matters because the ref totals flow from previous to current to next,
				// so each Available figure uses the operation before it. Without a previous
				// operation, the first figure starts from zeros.
				DispProcLines(rStmt, m_idprev, m_moroot, ref m_done_prev, ref m_out_prev);
				DispProcLines(rStmt, m_idnow, m_moroot, ref m_done_prev, ref m_out_prev);
				DispProcLines(rStmt, m_idnext, m_moroot, ref m_done_prev, ref m_out_prev);

				InsertAtSign();
				// m_type here is the function character, so the reply reads F6, F7 or F8.
				m_line = string.Format("Y{0}% F{1} MO info request executed.", m_empName, m_type);
			} else
				m_line = string.Format("EMO <{0} {1}>% No data found.", m_moroot, m_moproc);

			rStmt.Close();
			mStmt.Close();
			nStmt.Close();
		}
		
	} // Class LinxProc
}
