/*
 * Exercises the NorleRio library directly against the MainConn database and the file system. It
 * covers schema lookups and transactions on SqlConn, row reading on SqlStmt, literal SQL built by
 * SqlHelper, the fixed-width parsers in MyConvert, and the myFile and myDirectory wrappers. Each
 * test that opens a SqlConn closes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorleRio;
using Xunit;

namespace GarmeZo.Tests
{
    public class NorleRioTests
    {
        [Fact]
        public void SchemaLookUpsListTablesColumnsAndIndexes()
        {
            SqlConn conn = new SqlConn("MainConn");
            try
            {
                string[] tables = conn.GetTableNames();
                // The test expects exactly 13 table names, so adding a table to the schema changes
                // this count.
                Assert.Equal(13, tables.Length);
                Assert.Contains("workschd", tables);
                Assert.Equal("dbo", conn.GetOwner("employee"));
                // FieldList takes the bracketed owner-qualified name and returns the columns in
                // table order.
                Assert.Equal(new[] { "id", "emp_id", "first_name" }, conn.FieldList("[dbo].[employee]").Take(3));
                // The column lookup is case-insensitive: EMP_ID matches emp_id.
                Assert.True(conn.FieldExist("employee", "EMP_ID"));
                Assert.False(conn.FieldExist("employee", "salary"));
                Dictionary<string, string> layout = conn.TableLayout("workschd");
                Assert.Equal("float", layout["diameter"]);
                Assert.Equal("datetime", layout["sdate"]);
                Assert.Equal("int", layout["id"]);
                // Each index row is an array of strings holding, among other values, the index
                // name and a column name.
                string[][] indexes = conn.GetSchemasa("employee", true);
                Assert.Contains(indexes, r => r.Contains("PK_employee") && r.Contains("id"));
                Assert.Contains(indexes, r => r.Contains("ix_employee_emp_id") && r.Contains("emp_id"));
            }
            finally
            {
                conn.Close();
            }
        }

        [Fact]
        public void StatementsRunInTheOpenTransaction()
        {
            SqlConn conn = new SqlConn("MainConn");
            conn.dbConnect();
            // Statements on a SqlStmt built from this connection run inside its transaction.
            // Plant.Scalar sees no T01 row until EndTransaction, then sees one.
            conn.StartTransaction();
            SqlStmt stmt = new SqlStmt(conn);
            Assert.True(stmt.DoSQL("INSERT INTO reasons (code, reason) VALUES ('T01', 'In a transaction')"));
            Assert.True(conn.InTransaction());
            Assert.Equal(0, Plant.Scalar("SELECT COUNT(*) FROM reasons WHERE code = @p0", "T01"));
            conn.EndTransaction();
            Assert.False(conn.InTransaction());
            Assert.Equal(1, Plant.Scalar("SELECT COUNT(*) FROM reasons WHERE code = @p0", "T01"));

            conn.StartTransaction();
            // Closing the underlying connection under an open transaction makes EndTransaction
            // return false and leave a non-empty LastError.
            conn.dbConnection.Close();
            Assert.False(conn.EndTransaction());
            Assert.NotEqual("", conn.LastError);
            conn.Close();
        }

        [Fact]
        public void StatementsHoldTheirRowsAndTellWhetherAnyCame()
        {
            SqlConn conn = new SqlConn("MainConn");
            MessLog log = new MessLog("statements");
            conn.Mess = log;
            Plant.Sql("INSERT INTO reasons (code, reason) VALUES (@p0, @p1), (@p2, @p3)", "R01", "First", "R02", "Second");
            SqlStmt rows = new SqlStmt(conn), other = new SqlStmt(conn);

            Assert.True(rows.DoSQL("SELECT * FROM reasons WHERE code LIKE 'R0%' ORDER BY code"));
            // DoSQL returns false for a select with no rows and for an update that touches none.
            // Fetches on an empty result give "", 0, DateTime.MinValue and IsNull true.
            Assert.False(other.DoSQL("SELECT * FROM reasons WHERE code = 'none'"));
            Assert.Equal("", other.fetch("reason"));
            Assert.Equal(0, other.ifetch("id"));
            Assert.Equal(DateTime.MinValue, other.dtfetch("id"));
            Assert.True(other.IsNull("reason"));
            Assert.False(other.DoSQL("UPDATE reasons SET reason = 'x' WHERE code = 'none'"));
            Assert.True(other.DoSQL("UPDATE reasons SET reason = 'Second ' WHERE code = 'R02'"));
            // rows, selected before the update, still reads First and then Second. After its last
            // row dbSkip returns false and fetch gives "".
            Assert.Equal("First", rows.fetch("reason"));
            Assert.True(rows.dbSkip());
            Assert.Equal("Second", rows.fetch("reason"));
            Assert.False(rows.dbSkip());
            Assert.Equal("", rows.fetch("reason"));

            long mark = Plant.Mark(Path.Combine(MessLog.ApplicationPath(), "statements.log"));
            // A failing statement returns false instead of throwing and writes a DoSQL: line to
            // statements.log under MessLog.ApplicationPath.
            Assert.False(other.DoSQL("SELECT * FROM no_such_table"));
            Assert.Contains("DoSQL:", Plant.Since(Path.Combine(MessLog.ApplicationPath(), "statements.log"), mark));
            conn.Close();
        }

        [Fact]
        public void HelperWritesValuesAsLiterals()
        {
            SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
            helper.Add("name", "O'Neil");
            helper.Add("date", new DateTime(2026, 12, 14, 7, 5, 0));
            helper.Add("direct", true);
            helper.Add("weight", 2.5);
            helper.Add("tot_count", "tot_count + 5", false);
            // Strings are quoted with apostrophes doubled, DateTime becomes a {ts '...'} escape,
            // true becomes 1 and doubles are written as is. An Add with false as third argument
            // inserts its text raw, which is how the tot_count expression and null get through
            // unquoted.
            Assert.Equal("INSERT INTO t (name, date, direct, weight, tot_count) VALUES ('O''Neil', {ts '2026-12-14 07:05:00'}, 1, 2.5, tot_count + 5)",
                helper.BuildInsert("INSERT INTO t"));
            helper.Clear();
            helper.Add("sdate", "null", false);
            helper.Add("status", "C01");
            Assert.Equal("UPDATE t SET sdate = null, status = 'C01' WHERE id = 5", helper.BuildUpdate("UPDATE t", "WHERE id = 5"));
        }

        [Fact]
        public void ConvertersReadTheFieldFormats()
        {
            // Right pads on the left when the text is short, Left pads on the right, and ToInt32
            // gives 0 for text that is not a number.
            Assert.Equal("345", MyConvert.Right("12345", 3));
            Assert.Equal("  7", MyConvert.Right("7", 3));
            Assert.Equal("ab  ", MyConvert.Left("ab", 4));
            Assert.Equal(0, MyConvert.ToInt32("x1"));
            Assert.Equal(745, MyConvert.HrMin("0745"));
            // HrMin needs four digits: "0745" gives 745, while "7" gives 0.
            Assert.Equal(0, MyConvert.HrMin("7"));
            // Six-digit year-month-day, eight-digit year-month-day and slashed month/day/year
            // forms all give the same day, while a four-digit string gives DateTime.MinValue.
            Assert.Equal(new DateTime(2009, 3, 15), MyConvert.ParseDate("090315"));
            Assert.Equal(new DateTime(2009, 3, 15), MyConvert.ParseLongDate("20090315"));
            Assert.Equal(new DateTime(2009, 3, 15), MyConvert.ParseFoxDate("03/15/09"));
            Assert.Equal(DateTime.MinValue, MyConvert.ParseDate("0913"));
            // GetCTimeStr writes 745 as six digits with zero seconds, and HrMinToTS splits 1405
            // into 14 hours and 5 minutes.
            Assert.Equal("074500", MyConvert.GetCTimeStr(745));
            Assert.Equal(8.4, MyConvert.CalcWeight(500, 2.4, 7), 6);
            Assert.Equal(new TimeSpan(14, 5, 0), MyConvert.HrMinToTS(1405));
        }

        [Fact]
        public void FileHelpersMoveToAFreeNameAndSwallowFailures()
        {
            // A fresh temporary directory named with a GUID, so leftover files from other runs
            // cannot affect the name checks.
            string dir = Path.Combine(Path.GetTempPath(), "garmezo-" + Guid.NewGuid().ToString("N"));
            Assert.NotNull(myDirectory.Create(dir));
            Assert.True(myDirectory.Exists(dir));
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
            myFile.Create(a).Close();
            myFile.Create(b).Close();

            // Moving b.txt onto an existing a.txt with the third argument true picks the free name
            // a_1.txt and returns it, leaving two files matching a*.
            string moved = myFile.Move(b, a, true);
            Assert.EndsWith("a_1.txt", moved);
            Assert.True(myFile.Exists(Path.Combine(dir, "a_1.txt")));
            Assert.False(myFile.Exists(b));
            Assert.Equal(2, myDirectory.GetFiles(dir, "a*").Length);
            // Creating in a missing directory returns null, and listing a missing directory gives
            // an empty array instead of throwing.
            Assert.Null(myFile.Create(Path.Combine(dir, "none", "c.txt")));
            Assert.Empty(myDirectory.GetFiles(Path.Combine(dir, "none")));

            // Deleting a directory that still holds files leaves it in place without throwing; it
            // goes only after its files are deleted.
            myDirectory.Delete(dir);
            Assert.True(myDirectory.Exists(dir));
            foreach (string f in myDirectory.GetFiles(dir))
                myFile.Delete(f);
            myDirectory.Delete(dir);
            Assert.False(myDirectory.Exists(dir));
        }
    }
}
