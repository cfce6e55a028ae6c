using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorleRio
{
    /// <summary>
    /// Collects column names and values and writes them out as the column list of an INSERT or
    /// the SET list of an UPDATE, each value as an SQL literal.
    /// </summary>
    public class SqlHelper
    {
        public enum dbType { SqlServer };

        private List<string> names = new List<string>();
        private List<string> values = new List<string>();

        /// <summary>
        /// SQL Server is the only kind of database written for.
        /// </summary>
        public SqlHelper(dbType type)
        {
        }
        public void Clear()
        {
            names.Clear();
            values.Clear();
        }
        /// <summary>
        /// Text goes in quoted with its quotes doubled, a DateTime as {ts '...'}, a bool as 1 or 0
        /// and a number in the invariant culture.
        /// </summary>
        public void Add(string name, object value)
        {
            string s;
            if ((value == null) || Convert.IsDBNull(value))
                s = "null";
            else if (value is string)
                s = "'" + ((string)value).Replace("'", "''") + "'";
            else if (value is DateTime)
                s = string.Format(CultureInfo.InvariantCulture, "{{ts '{0:yyyy-MM-dd HH:mm:ss}'}}", value);
            else if (value is bool)
                s = ((bool)value) ? "1" : "0";
            else
                s = Convert.ToString(value, CultureInfo.InvariantCulture);
            Add(name, s, false);
        }
        /// <summary>
        /// With quote false the text goes in as it is, such as "tot_count + 5" or "null".
        /// </summary>
        public void Add(string name, string text, bool quote)
        {
            if (quote)
            {
                Add(name, text);
                return;
            }
            names.Add(name);
            values.Add(text);
        }
        public string BuildInsert(string insert)
        {
            return string.Format("{0} ({1}) VALUES ({2})", insert, string.Join(", ", names), string.Join(", ", values));
        }
        public string BuildUpdate(string update, string where)
        {
            string[] sets = new string[names.Count];
            for (int i = 0; i < sets.Length; i++)
                sets[i] = names[i] + " = " + values[i];
            return string.Format("{0} SET {1} {2}", update, string.Join(", ", sets), where);
        }
    }
}
