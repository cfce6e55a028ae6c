using System;
using System.Collections.Generic;
using System.Data;

namespace NorleRio
{
    /// <summary>
    /// Reads a DataRow by column name; DBNull or a column the row lacks gives the empty value.
    /// </summary>
    public class myDataRow
    {
        public DataRow DataRow = null;

        public string fetch(string col)
        {
            if ((DataRow == null) || !DataRow.Table.Columns.Contains(col))
                return string.Empty;
            return myConvert.ToString(DataRow[col]).Trim();
        }
        public string sfetch(string col)
        {
            return fetch(col);
        }
        public int ifetch(string col)
        {
            return MyConvert.ToInt32(fetch(col));
        }
    }

    //==============================================================
    public static class myConvert
    {
        public static string ToString(object value)
        {
            if ((value == null) || Convert.IsDBNull(value))
                return string.Empty;
            return Convert.ToString(value);
        }
        /// <summary>
        /// One string array a row, one string a column.
        /// </summary>
        public static string[][] DataTableToStringArray(DataTable dt)
        {
            List<string[]> rows = new List<string[]>();
            foreach (DataRow dr in dt.Rows)
            {
                string[] row = new string[dt.Columns.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = ToString(dr[i]);
                rows.Add(row);
            }
            return rows.ToArray();
        }
    }
}
