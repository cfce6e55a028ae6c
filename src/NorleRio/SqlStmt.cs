using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace NorleRio
{
    /// <summary>
    /// One SQL statement on a SqlConn. A query's whole result is held and walked with dbSkip, so
    /// several statements can be open on one connection at once. With no current row every fetch
    /// gives its type's empty value.
    /// </summary>
    public class SqlStmt
    {
        private SqlConn conn;
        private bool ownConn = false;
        private List<string> cols = new List<string>();
        private List<object[]> rows = new List<object[]>();
        private int row = 0;
        public MessLog Mess = null;

        public SqlStmt(SqlConn sqlConn)
        {
            conn = sqlConn;
            conn.AddStmt(this);
        }
        /// <summary>
        /// The statement has its own connection, by the name of its connection string, and closes
        /// it on Close.
        /// </summary>
        public SqlStmt(string connectionName)
            : this(new SqlConn(connectionName))
        {
            ownConn = true;
        }

        /// <summary>
        /// True when a query returned at least one row or a statement changed at least one; false,
        /// with the error written to Mess, when the SQL fails.
        /// </summary>
        public bool DoSQL(string sql)
        {
            cols.Clear();
            rows.Clear();
            row = 0;
            try
            {
                if (!conn.Connected())
                    conn.dbConnect();
                using (SqlCommand cmd = new SqlCommand(sql, conn.dbConnection, conn.GetTransaction()))
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.FieldCount == 0)
                        return rdr.RecordsAffected > 0;
                    for (int i = 0; i < rdr.FieldCount; i++)
                        cols.Add(rdr.GetName(i));
                    while (rdr.Read())
                    {
                        object[] values = new object[rdr.FieldCount];
                        rdr.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            catch (Exception Ex)
            {
                MessLog m = (Mess != null) ? Mess : conn.Mess;
                if (m != null)
                    m.Flush("DoSQL: " + Ex.Message + " [" + sql + "]");
                return false;
            }
            return rows.Count > 0;
        }
        /// <summary>
        /// Moves on to the next row; false past the last.
        /// </summary>
        public bool dbSkip()
        {
            if (row < rows.Count)
                row++;
            return row < rows.Count;
        }
        private object Value(string col)
        {
            int i = cols.FindIndex(delegate(string c) { return string.Compare(c, col, true) == 0; });
            if ((i < 0) || (row >= rows.Count) || Convert.IsDBNull(rows[row][i]))
                return null;
            return rows[row][i];
        }
        public bool IsNull(string col)
        {
            return Value(col) == null;
        }
        public string fetch(string col)
        {
            return myConvert.ToString(Value(col)).Trim();
        }
        public int ifetch(string col)
        {
            object v = Value(col);
            return (v == null) ? 0 : Convert.ToInt32(v);
        }
        public double dfetch(string col)
        {
            object v = Value(col);
            return (v == null) ? 0 : Convert.ToDouble(v);
        }
        public DateTime dtfetch(string col)
        {
            object v = Value(col);
            return (v == null) ? DateTime.MinValue : Convert.ToDateTime(v);
        }
        public bool tfetch(string col)
        {
            object v = Value(col);
            return (v != null) && Convert.ToBoolean(v);
        }
        public void Close()
        {
            Close(true);
        }
        /// <summary>
        /// With remove false the statement stays in its SqlConn's list (SqlConn.Close clears it).
        /// </summary>
        public void Close(bool remove)
        {
            cols.Clear();
            rows.Clear();
            if (remove)
                conn.RemoveStmt(this);
            if (ownConn)
            {
                ownConn = false;
                conn.Close();
            }
        }
    }
}
