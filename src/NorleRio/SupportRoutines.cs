/*
 * String padding, lenient number and date parsing, and a SQL Server connection wrapper.
 * MyConvert's parsers swallow exceptions and return 0 or DateTime.MinValue instead. SqlConn opens
 * its SqlConnection from a named configuration entry, keeps at most one open transaction and a
 * list of registered statements, and closes them all in Close. Before listing tables or columns it
 * reads the provider's "Restrictions" collection into SchemaGet, so GetTableNames and GetSchema
 * can place an owner or table name at the right position of the restriction array. Most failures
 * are stored in LastError or logged through Mess rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Configuration;
using CommLibrary;

namespace NorleRio
{
    //==============================================================
    class MyConvert
    {
        /// <summary>
        /// Keeps the last len characters when s is longer, else left-pads with spaces;
        /// Right("12345", 3) gives "345" and Right("7", 3) gives "  7".
        /// </summary>
        public static string Right(string s, int len)
        {
            string s1 = s;
            if (s.Length > len)
                s1 = s.Substring(s.Length - len);
            else
                s1 = s.PadLeft(len);
            return s1;
        }
        /// <summary>
        /// Keeps the first len characters or right-pads with spaces; Left("abcdef", 2) gives "ab"
        /// and Left("ab", 4) gives "ab  ".
        /// </summary>
        public static string Left(string s, int len)
        {
            string s1 = s;
            if (s.Length > len)
                s1 = s.Substring(0, len);
            else
                s1 = s.PadRight(len);
            return s1;
        }

        /// <summary>
        /// Any parse failure, such as bad format or overflow, returns 0, so a real 0 can't be told
        /// apart from a bad input.
        /// </summary>
        public static double ToDouble(string s)
        {
            double result = 0;
            try
            {
                result = Convert.ToDouble(s);
            }
            catch
            {
                ;
            }
            return result;
        }
        /// <summary>
        /// A string with a fraction such as "12.5" also fails Convert.ToInt32 and returns 0.
        /// </summary>
        public static int ToInt32(string s)
        {
            int result = 0;
            try
            {
                result = Convert.ToInt32(s);
            }
            catch
            {
                ;
            }
            return result;
        }

        /// <summary>
        /// Packs the time as an HHMM integer: 14:05 gives 1405.
        /// </summary>
        public static int HrMin(DateTime dt)
        {
            return dt.Hour * 100 + dt.Minute;
        }
        /// <summary>
        /// Reads the first four characters as HHMM: "0930" gives 9 * 100 + 30 = 930. A string
        /// shorter than four characters throws inside the try and returns 0, and a non-numeric pair
        /// counts as 0.
        /// </summary>
        public static int HrMin(string time)
        {
            int result = 0;
            try
            {
                result = MyConvert.ToInt32(time.Substring(0, 2)) * 100 + MyConvert.ToInt32(time.Substring(2, 2));
            }
            catch 
            {
                ;
            }
            return result;
        }

        /// <summary>
        /// Inverse of HrMin: 1405 gives hr 14 and mn 5. A minute part of 60 or more is not
        /// rejected; 1275 becomes TimeSpan(12, 75, 0), which is 13:15.
        /// </summary>
        public static TimeSpan HrMinToTS(int hrmin)
        {
            int hr = hrmin / 100;
            int mn = hrmin % 100;
            return new TimeSpan(hr, mn, 0);
        }

        /// <summary>
        /// Reads an "MM?DD?YY" layout and adds 2000 to the two-digit year, so years fall in
        /// 2000–2099. A non-numeric piece becomes 0, and a month or day of 0 makes the constructor
        /// throw, giving DateTime.MinValue.
        /// </summary>
        public static DateTime ParseFoxDate(string dt)
        {
            DateTime result = DateTime.MinValue;
            try
            {
                result = new DateTime(
                    MyConvert.ToInt32(dt.Substring(6, 2)) + 2000
                    , MyConvert.ToInt32(dt.Substring(0, 2))
                    , MyConvert.ToInt32(dt.Substring(3, 2)));
            }
            catch
            { ;}
            return result;
        }

        /// <summary>
        /// Reads a "YYYYMMDD" layout. Input that is too short or invalid returns DateTime.MinValue.
        /// </summary>
        public static DateTime ParseLongDate(string dt)
        {
            DateTime result = DateTime.MinValue;
            try
            {
                result = new DateTime(
                    MyConvert.ToInt32(dt.Substring(0, 4))
                    , MyConvert.ToInt32(dt.Substring(4, 2))
                    , MyConvert.ToInt32(dt.Substring(6, 2)));
            }
            catch 
            { ;}
            return result;
        }

        /// <summary>
        /// Reads a "YYMMDD" layout with 2000 added to the year. Any failure returns
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime ParseDate(string dt)
        {
            DateTime result = DateTime.MinValue;
            try
            {
                result = new DateTime(MyConvert.ToInt32(dt.Substring(0, 2)) + 2000, MyConvert.ToInt32(dt.Substring(2, 2)), MyConvert.ToInt32(dt.Substring(4, 2)));
            }
            catch 
            {
                ;
            }
            return result;
        }

        /// <summary>
        /// Count times conversion divided by 1000, then times strand; cnt 500, conv 2 and strand 3
        /// give 500 * 2 / 1000 * 3 = 3.
        /// </summary>
        public static double CalcWeight(double cnt, double conv, double strand)
        {
            return ((cnt * conv) / 1000.0) * strand;
        }
        /// <summary>
        /// Takes the factors from the "conversion" and "strand" columns of the two statements'
        /// current rows.
        /// </summary>
        public static double CalcWeight(double cnt, SqlStmt stmtCnv, SqlStmt stmtStrnd)
        {
            return CalcWeight(cnt, stmtCnv.dfetch("conversion"), stmtStrnd.dfetch("strand"));
        }
        /// <summary>
        /// Builds HHmm followed by "00" seconds: 14:05 gives "140500".
        /// </summary>
        public static string GetCTimeStr(DateTime dt)
        {
            return string.Format("{0}00", dt.ToString("HHmm"));
        }
        /// <summary>
        /// Zero-pads the HHMM value to four digits: 905 gives "090500".
        /// </summary>
        public static string GetCTimeStr(int hrmin)
        {
            return string.Format("{0:0000}00", hrmin);
        }
        /// <summary>
        /// Only truncates; unlike Left it never pads.
        /// </summary>
        public static string MaxLength(string s, int len)
        {
            if (s.Length > len)
                return s.Substring(0, len);
            return s;
        }
    } //MyConvert

    // ===============SQLCON==============================================
    public class SqlConn
    {
        /// <summary>
        /// Null until dbConnect creates it or the SqlConnection constructor supplies it; Close
        /// disposes it and sets it back to null.
        /// </summary>
        private SqlConnection connDb = null;
        /// <summary>
        /// Optional log; each catch checks it for null before writing.
        /// </summary>
        public MessLog Mess = null;
        /// <summary>
        /// The resolved connection string. It is kept after the first lookup, so a later dbConnect
        /// with an empty name reuses it.
        /// </summary>
        public string ConnectionData = string.Empty;
        public string LastError = string.Empty;
        /// <summary>
        /// Configuration entry name from the string constructor. It is used only when dbConnect
        /// gets an empty name and ConnectionData is still empty.
        /// </summary>
        private string ConfigStr = string.Empty;
        /// <summary>
        /// Registered statements. Removed entries become null slots that AddStmt reuses, so the
        /// positions of the others don't shift.
        /// </summary>
        private List<SqlStmt> stmts = new List<SqlStmt>();
        /// <summary>
        /// One entry per lowercased collection name, holding the accepted restriction names at
        /// their restriction positions. SetupRestrictions fills it when it is first needed.
        /// </summary>
        private List<schemaLayout> SchemaGet = new List<schemaLayout>();
        /// <summary>
        /// Lowercase names matched against the provider's Restrictions rows. The first two arrays
        /// serve table and view listings, the last two serve column and index details.
        /// </summary>
        private static string[] fCollectionNames = { "tables", "views" };
        private static string[] fRestrictionNames = { "owner", "table_schema", "table_schem", "databasename" };
        private static string[] fDetailCollectionNames = { "columns", "indexcolumns", "indexes" };
        private static string[] fDetailRestrictionNames = { "table", "tablename", "table_name" };

        /// <summary>
        /// The single open transaction, or null.
        /// </summary>
        private SqlTransaction trans = null;
        public SqlConnection dbConnection
        {
            get { return connDb; }
        }
        /// <summary>
        /// Any open transaction is committed first, so a second call commits the first call's work.
        /// If BeginTransaction throws, trans stays null and the error is only logged, not put in
        /// LastError.
        /// </summary>
        public void StartTransaction()
        {
            EndTransaction();
            if (connDb != null)
                try
                {
                    trans = connDb.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                }
                catch (Exception Ex)
                {
                    if (Mess != null)
                        Mess.Flush("StartTransaction: " + Ex.Message);
                }
        }
        /// <summary>
        /// Commits the open transaction. A failed commit is rolled back, kept in LastError and
        /// returns false.
        /// </summary>
        public bool EndTransaction()
        {
            bool result = true;
            if (trans != null)
                try
                {
                    trans.Commit();
                }
                catch (Exception Ex)
                {
                    result = false;
                    LastError = Ex.Message;
                    if (Mess != null)
                        Mess.Flush("EndTransaction: " + Ex.Message);
                    try
                    {
                        trans.Rollback();
                    }
                    catch
                    { ;}
                }
                finally
                {
                    // Runs after either commit or rollback.
                    trans.Dispose();
                }
            // Reached with no open transaction too; in that case the method returns true.
            trans = null;
            return result;
        }
        public bool InTransaction()
        {
            return trans != null;
        }
        public SqlTransaction GetTransaction()
        {
            return trans;
        }
        /// <summary>
        /// The first null slot is filled before appending. Duplicates aren't checked, so adding the
        /// same statement twice takes two slots.
        /// </summary>
        public void AddStmt(SqlStmt stmt)
        {
            bool added = false;
            for (int i = 0; i < stmts.Count; i++)
            {
                if (stmts[i] == null)
                {
                    stmts[i] = stmt;
                    added = true;
                    break;
                }
            }
            if (!added)
                stmts.Add(stmt);
        }
        /// <summary>
        /// Only the first matching slot is cleared; a statement that is not found leaves the list
        /// unchanged.
        /// </summary>
        public void RemoveStmt(SqlStmt stmt)
        {
            for (int i = 0; i < stmts.Count; i++)
            {
                if (stmts[i] == stmt)
                {
                    stmts[i] = null;
                    break;
                }
            }
        }
        /// <summary>
        /// On the first call, a non-empty configString is looked up by name and replaces
        /// ConnectionData. An empty configString reuses ConnectionData, or looks up ConfigStr if
        /// that is empty. Once connDb exists, configString is ignored and a closed connection is
        /// only reopened. The result reflects the real connection state.
        /// </summary>
        public bool dbConnect(string configString)
        {
            if (connDb == null)
                try
                {
                    if (configString.Length == 0)
                    {
                        if (this.ConnectionData.Length == 0)
                            this.ConnectionData = GetConnectionString(this.ConfigStr);
                    }
                    else
                        this.ConnectionData = GetConnectionString(configString);
                    connDb = new SqlConnection(this.ConnectionData);
                    // If Open throws, connDb stays assigned but closed, so the next call retries
                    // Open on the same connection string.
                    connDb.Open();
                }
                catch (Exception Ex)
                {
                    LastError = Ex.Message;
                    if (Mess != null)
                        Mess.Flush("dbConnect: " + Ex.Message);
                }
            else
                try
                {
                    if (connDb.State != System.Data.ConnectionState.Open)
                        connDb.Open();
                }
                catch (Exception Ex)
                {
                    LastError = Ex.Message;
                    if (Mess != null)
                        Mess.Flush("dbConnect: " + Ex.Message);
                }
            bool result = false;
            if (connDb != null)
                result = (connDb.State == System.Data.ConnectionState.Open);
            return result;
        }
        public bool dbConnect()
        {
            return dbConnect(string.Empty);
        }
        public bool Connected()
        {
            return ((connDb != null) && (connDb.State == System.Data.ConnectionState.Open));
        }
        /// <summary>
        /// Commits any pending transaction, closes each registered statement and empties the list,
        /// then disposes the connection. A later dbConnect builds a new connection from the cached
        /// ConnectionData.
        /// </summary>
        public void Close()
        {
            EndTransaction();

            foreach (SqlStmt sq in stmts)
                if (sq != null)
                    sq.Close(false);
            stmts.Clear();

            if (connDb != null)
            {
                connDb.Close();
                connDb.Dispose();
                connDb = null;
            }
        }
        /// <summary>
        /// Drops everything up to the first dot, then all brackets: "[dbo].[Orders]" becomes
        /// "[Orders]", then "Orders". Only the first dot counts ("a.b.c" gives "b.c"), and a
        /// leading dot at index 0 is kept.
        /// </summary>
        public string FixUpTable(string tableName)
        {
            string s = tableName;
            int fStart = s.IndexOf(".");
            if (fStart > 0)
                s = s.Substring(fStart + 1);
            s = s.Replace("[", "").Replace("]", "");
            return s;
        }
        /// <summary>
        /// Case-insensitive match on schemaName, so "Tables" finds the stored "tables".
        /// </summary>
        private static Predicate<schemaLayout> ByName(string name)
        {
            return delegate(schemaLayout sl) { return string.Compare(sl.schemaName, name, true) == 0; };
        }
        /// <summary>
        /// Needs an existing connection, and nothing here is caught, so the callers' try blocks
        /// handle failures. Each Restrictions row is checked first against the table/view lists,
        /// then against the detail lists. Each accepted restriction name is stored after
        /// RestrictionNumber - 1 nulls, so a row with number 2 yields [null, name].
        /// </summary>
        public void SetupRestrictions()
        {
            SchemaGet.Clear();
            DataTable restts = dbConnection.GetSchema("Restrictions");
            if (restts != null)
            {
                List<string> collections, restricts;
                List<string> coll = new List<string>(SqlConn.fCollectionNames);
                List<string> restr = new List<string>(SqlConn.fRestrictionNames);
                List<string> dcoll = new List<string>(SqlConn.fDetailCollectionNames);
                List<string> drestr = new List<string>(SqlConn.fDetailRestrictionNames);

                myDataRow mDr = new myDataRow();
                foreach (DataRow dr in restts.Rows)
                {
                    mDr.DataRow = dr;
                    // Lowercased so it can match the lowercase name lists.
                    string sname = mDr.fetch("CollectionName").ToLower();
                    for (int rs = 0; rs < 2; rs++)
                    {
                        if (rs == 0)
                        {
                            collections = coll;
                            restricts = restr;
                        }
                        else
                        {
                            collections = dcoll;
                            restricts = drestr;
                        }
                        if (collections.Contains(sname))
                        {
                            string rname = mDr.fetch("RestrictionName").ToLower();
                            // A matching collection whose restriction name isn't accepted adds
                            // nothing.
                            if (!restricts.Contains(rname))
                                break;
                            int si = SchemaGet.FindIndex(ByName(sname));
                            if (si < 0)
                            {
                                schemaLayout sl = new schemaLayout();
                                sl.schemaName = sname;
                                sl.Restrictions = new System.Collections.ArrayList();
                                SchemaGet.Add(sl);
                                // Finds the index of the entry that was just added.
                                si = SchemaGet.FindIndex(ByName(sname));
                            }
                            int restNum = mDr.ifetch("RestrictionNumber");
                            restNum--;
                            for (int i = 0; i < restNum; i++)
                                SchemaGet[si].Restrictions.Add(null);
                            SchemaGet[si].Restrictions.Add(rname);
                            break;
                        }
                    }
                } //foreach
                restts = null;
            } //if restricts
        } //SetupRestrictions
        private string[] GetRestrictions(ref string sname, string rest)
        {
            string rname = string.Empty;
            return GetRestrictions(ref sname, rest, ref rname);
        }
        /// <summary>
        /// Copies the stored restriction list and replaces its last entry with rest. The replaced
        /// name comes back in rname, so [null, "owner"] with rest "sales" gives [null, "sales"] and
        /// rname "owner". An unknown collection gives an empty array. If setup matched nothing,
        /// SchemaGet stays empty and setup runs again on every call.
        /// </summary>
        private string[] GetRestrictions(ref string sname, string rest, ref string rname)
        {
            if (SchemaGet.Count == 0)
                SetupRestrictions();
            string[] result = new string[0];
            rname = string.Empty;
            int si = SchemaGet.FindIndex(ByName(sname));
            // With no "IndexColumns" entry, "Indexes" is used instead. Through ref, the caller's
            // sname changes too, so it queries that collection.
            if ((si < 0) && (sname == "IndexColumns"))
            {
                sname = "Indexes";
                si = SchemaGet.FindIndex(ByName(sname));
            }
            if (si >= 0)
            {
                System.Collections.ArrayList ar = new System.Collections.ArrayList(SchemaGet[si].Restrictions);
                if (ar.Count > 0)
                {
                    rname = ar[ar.Count - 1].ToString();
                    ar[ar.Count - 1] = rest;
                    result = (string[])ar.ToArray(typeof(string));
                }
            }
            return result;
        }
        public string[] GetTableNames()
        {
            return GetTableNames(false, string.Empty, false);
        }
        public string[] GetTableNames(bool view)
        {
            return GetTableNames(view, string.Empty, false);
        }
        public string[] GetTableNames(string owner)
        {
            return GetTableNames(false, owner, false);
        }
        public string[] GetTableNames(bool view, string owner)
        {
            return GetTableNames(view, owner, false);
        }
        /// <summary>
        /// Connects if needed. The owner restriction is used only when all is false and
        /// restrictions are known. A restricted query that returns no rows falls back to the full
        /// list. On any exception, the names gathered so far are returned and the message goes to
        /// LastError.
        /// </summary>
        public string[] GetTableNames(bool view, string owner, bool all)
        {
            List<string> ts = new List<string>();
            try
            {
                if (!Connected())
                    dbConnect();
                DataTable dt = null;
                string collName = view ? "Views" : "Tables";
                string[] restricted = GetRestrictions(ref collName, owner);
                // With all set, the owner argument is ignored and every row is listed.
                if (all || (restricted.Length == 0))
                {
                    dt = dbConnection.GetSchema(collName);
                }
                else
                {
                    dt = dbConnection.GetSchema(collName, restricted);
                    if (dt.Rows.Count == 0)
                        dt = dbConnection.GetSchema(collName);
                }
                myDataRow mDr = new myDataRow();
                foreach (DataRow dr in dt.Rows)
                {
                    mDr.DataRow = dr;
                    string sch;
                    // With all set, names are prefixed with the owner as "owner.".
                    if (all)
                    {
                        sch = mDr.sfetch("TABLE_SCHEMA");
                        if (sch.Length > 0)
                            sch += ".";
                    }
                    else
                        sch = string.Empty;

                    bool isT = true;
                    // In table mode, rows whose TABLE_TYPE is "view" in any case are dropped. View
                    // mode keeps every row.
                    if (!view)
                        isT = mDr.sfetch("TABLE_TYPE").ToLower() != "view";
                    if (isT)
                        ts.Add(sch + mDr.sfetch("TABLE_NAME"));
                } //foreach
                dt = null;
            }
            catch (Exception Ex)
            {
                LastError = Ex.Message;
                if (Mess != null)
                    Mess.Flush("GetTableNames: " + Ex.Message);
            }
            return ts.ToArray();
        } //GetTableNames
        /// <summary>
        /// Queries "Tables" with only the table name, in the third position, and returns the second
        /// column of the first row. It returns empty when there is no row or the value is DBNull.
        /// Exceptions are not caught here.
        /// </summary>
        public string GetOwner(string tableName)
        {
            string result = string.Empty;
            string[] TableInfo = { null, null, tableName };
            DataTable dt = dbConnection.GetSchema("Tables", TableInfo);
            if ((dt.Rows.Count > 0) && (!Convert.IsDBNull(dt.Rows[0][1])))
                result = myConvert.ToString(dt.Rows[0][1]);
            return result;
        }
        public DataTable GetSchema(string tableName)
        {
            return GetSchema(tableName, false);
        }
        /// <summary>
        /// The same column schema as a jagged string array, built by
        /// myConvert.DataTableToStringArray.
        /// </summary>
        public string[][] GetSchemasa(string tableName)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName, false));
        }
        public string[][] GetSchemasa(string tableName, bool index)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName, index));
        }
        /// <summary>
        /// Returns the value of a "user id" or "uid" key from ConnectionData, matched in any case,
        /// or empty when neither is present.
        /// </summary>
        private string GetUser()
        {
            DbConnectionStringBuilder bld = new DbConnectionStringBuilder();
            bld.ConnectionString = ConnectionData;
            foreach (string key in bld.Keys)
            {
                if (key.ToLower() == "user id" || key.ToLower() == "uid")
                    return (string)bld[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Strips owner and brackets, then queries with the table name in the last accepted
        /// restriction slot. With no known restrictions, no query runs and the table stays empty.
        /// Sorting happens only when ORDINAL_POSITION exists, and a sort failure keeps the unsorted
        /// table. Any other error is logged under "FieldList" and returns an empty table, so
        /// callers never get null.
        /// </summary>
        public DataTable GetSchema(string tableName, bool index)
        {
            DataTable dt = new DataTable();
            try
            {
                if (!Connected())
                    dbConnect();
                tableName = this.FixUpTable(tableName);
                string collName = index ? "IndexColumns" : "Columns";
                string[] restricted = GetRestrictions(ref collName, tableName);
                if (restricted.Length > 0)
                    dt = dbConnection.GetSchema(collName, restricted);
                // For indexes with no rows, the owner goes into the second-to-last slot and
                // "Indexes" is queried; [null, null, "orders"] with owner "sales" becomes [null,
                // "sales", "orders"].
                if (index && (dt.Rows.Count == 0) && (restricted.Length > 1))
                {
                    string own = this.GetOwner(tableName);
                    if (own.Length > 0)
                    {
                        restricted[restricted.Length - 2] = own;
                        dt = dbConnection.GetSchema("Indexes", restricted);
                    }
                }
                try
                {
                    if (dt.Columns.Contains("ORDINAL_POSITION"))
                    {
                        if (index)
                            dt.DefaultView.Sort = "INDEX_NAME,ORDINAL_POSITION";
                        else
                            dt.DefaultView.Sort = "ORDINAL_POSITION";
                        // ToTable copies the rows in the view's sort order into a new table.
                        dt = dt.DefaultView.ToTable();
                    }
                }
                catch
                { ;}
            }
            catch (Exception Ex)
            {
                if (Mess != null)
                    Mess.Flush("FieldList: " + Ex.Message);
                dt = new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Maps each lowercase column name to its lowercase DATA_TYPE. A duplicate name or a
        /// missing column makes the loop stop, keeping the entries added so far.
        /// </summary>
        public Dictionary<string, string> TableLayout(string Table)
        {
            Dictionary<string, string> ts = new Dictionary<string, string>();
            DataTable dt = GetSchema(Table, false);
            try
            {
                foreach (DataRow dr in dt.Rows)
                    ts.Add(dr["COLUMN_NAME"].ToString().ToLower(), dr["DATA_TYPE"].ToString().ToLower());
            }
            catch
            {
                ;
            }
            return ts;
        }
        /// <summary>
        /// Lowercase column names in ordinal order; a failure partway returns the names read so
        /// far.
        /// </summary>
        public string[] FieldList(string Table)
        {
            List<string> fl = new List<string>();
            DataTable dt = GetSchema(Table, false);
            try
            {
                foreach (DataRow dr in dt.Rows)
                    fl.Add(dr["COLUMN_NAME"].ToString().ToLower());
            }
            catch
            {
                ;
            }
            return fl.ToArray();
        } //FieldList
        /// <summary>
        /// Case-insensitive name check. A failed schema lookup gives an empty table, so the result
        /// is false.
        /// </summary>
        public bool FieldExist(string Table, string Field)
        {
            bool result = false;
            DataTable dt = GetSchema(Table, false);
            myDataRow mDr = new myDataRow();
            foreach (DataRow dr in dt.Rows)
            {
                mDr.DataRow = dr;
                if (mDr.sfetch("COLUMN_NAME").ToLower() == Field.ToLower())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
        private string GetConnectionString()
        {
            return GetConnectionString(string.Empty);
        }
        /// <summary>
        /// true selects "MobileDataConnectionString", false selects "LocalSqlServer".
        /// </summary>
        private string GetConnectionString(bool mobil)
        {
            if (mobil)
                return GetConnectionString("MobileDataConnectionString");
            else
                return GetConnectionString("LocalSqlServer");
        }
        /// <summary>
        /// An empty name defaults to "MobileDataConnectionString". The lookup tries an exact name,
        /// then the first exe-config entry whose name contains the text, then the same
        /// case-sensitive substring search over ConfigurationManager.ConnectionStrings. An empty
        /// return makes the later Open fail, which dbConnect reports in LastError.
        /// </summary>
        private string GetConnectionString(string ConnectName)
        {
            if (ConnectName.Length == 0)
                ConnectName = "MobileDataConnectionString";
            ConnectionStringSettings conn = ConfigurationManager.ConnectionStrings[ConnectName];
            if (conn == null)
            {
                Configuration cm = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                for (int i = 0; i < cm.ConnectionStrings.ConnectionStrings.Count; i++)
                    if (cm.ConnectionStrings.ConnectionStrings[i].Name.Contains(ConnectName))
                    {
                        conn = cm.ConnectionStrings.ConnectionStrings[i];
                        break;
                    }
                if (conn == null)
                {
                    for (int i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
                        if (ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName))
                        {
                            conn = ConfigurationManager.ConnectionStrings[i];
                            break;
                        }
                }
            }
            if (conn != null)
                return conn.ConnectionString;
            else
                return string.Empty;
        }

        /// <summary>
        /// connStr is a configuration entry name that dbConnect passes to GetConnectionString, not
        /// a connection string itself.
        /// </summary>
        public SqlConn(string connStr)
        {
            ConfigStr = connStr;
        }
        public SqlConn()
        {
        }
        /// <summary>
        /// Wraps an existing connection. dbConnect then only reopens it, and Close disposes it.
        /// </summary>
        public SqlConn(SqlConnection cDb)
        {
            this.connDb = cDb;
        }
        //============================SUBCLASSES==============================
        private class schemaLayout
        {
            public string schemaName;
            /// <summary>
            /// Position i holds the accepted name for restriction number i + 1, with null in the
            /// positions before it.
            /// </summary>
            public System.Collections.ArrayList Restrictions;
        }
    } //SqlConn
}
