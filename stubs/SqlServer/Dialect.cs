// SQL Server stand-in: the T-SQL that SQLite lacks, rewritten before it runs, and the catalog
// procedures behind SqlConnection.GetSchema, answered from SQLite's own catalog.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class Dialect
{
	/// <summary>
	/// A CREATE TABLE script as SQL Server takes it, made fit for SQLite: an int IDENTITY primary
	/// key becomes SQLite's AUTOINCREMENT key, and text compares without regard to case as under
	/// SQL Server's default collation.
	/// </summary>
	public static string Schema(string tsql)
	{
		tsql = Regex.Replace(tsql, @"^\s*GO\s*$", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);
		tsql = Regex.Replace(tsql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
		return Regex.Replace(tsql, @"\b(n?(var)?char\s*\(\s*\d+\s*\))", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// ODBC date escapes become the text that datetimes are stored as, IDENT_CURRENT reads
	/// SQLite's sequence table, and INFORMATION_SCHEMA.TABLES comes from sqlite_master.
	/// </summary>
	public static string Rewrite(string sql)
	{
		sql = Regex.Replace(sql, @"\{\s*ts\s+'([^']*)'\s*\}", "'$1'", RegexOptions.IgnoreCase);
		sql = Regex.Replace(sql, @"\{\s*d\s+'([^']*)'\s*\}", "'$1 00:00:00'", RegexOptions.IgnoreCase);
		sql = Regex.Replace(sql, @"IDENT_CURRENT\s*\(\s*'(\w+)'\s*\)", "(SELECT seq FROM sqlite_sequence WHERE name = '$1')", RegexOptions.IgnoreCase);
		sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", _ => Tables, RegexOptions.IgnoreCase);
		Match m = Regex.Match(sql, @"^\s*EXEC\s+sys\.sp_(columns|indexes|indexcolumns)_managed\b", RegexOptions.IgnoreCase);
		if (m.Success)
			sql = Catalog(m.Groups[1].Value.ToLowerInvariant());
		return sql;
	}

	// The session's database name is the parameter $catalog.
	const string Tables =
		"(SELECT $catalog AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, " +
		"CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE " +
		"FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%')";

	// The table restriction in parameter @Table; the others narrow by the parameter named.
	static string Catalog(string proc)
	{
		string cat = "$catalog";
		string tables = "FROM sqlite_master t WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite%' " +
			"AND (@Table IS NULL OR t.name = @Table COLLATE NOCASE)";
		string type = "lower(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END)";
		if (proc == "columns")
			return $"SELECT {cat} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME, c.name AS COLUMN_NAME, " +
				"c.cid + 1 AS ORDINAL_POSITION, c.dflt_value AS COLUMN_DEFAULT, CASE WHEN c.\"notnull\" OR c.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, " +
				$"CASE {type} WHEN 'integer' THEN 'int' ELSE {type} END AS DATA_TYPE " +
				$"{tables.Replace("FROM sqlite_master t", "FROM sqlite_master t JOIN pragma_table_info(t.name) c")} " +
				"AND (@Column IS NULL OR c.name = @Column COLLATE NOCASE) ORDER BY t.name, c.cid";
		// A table's indexes: its primary key as PK_<table>, then its CREATE INDEX and UNIQUE ones.
		string indexes = "SELECT t.name AS tname, 'PK_' || t.name AS iname, c.name AS cname, c.pk AS pos, 'CLUSTERED' AS kind " +
			$"{tables.Replace("FROM sqlite_master t", "FROM sqlite_master t JOIN pragma_table_info(t.name) c")} AND c.pk > 0 " +
			"UNION ALL SELECT t.name, i.name, ic.name, ic.seqno + 1, 'NONCLUSTERED' " +
			$"{tables.Replace("FROM sqlite_master t", "FROM sqlite_master t JOIN pragma_index_list(t.name) i JOIN pragma_index_info(i.name) ic")} AND i.origin <> 'pk'";
		string head = $"SELECT {cat} AS constraint_catalog, 'dbo' AS constraint_schema, iname AS constraint_name, " +
			$"{cat} AS table_catalog, 'dbo' AS table_schema, tname AS table_name, ";
		if (proc == "indexes")
			return head + "iname AS index_name, kind AS type_desc " +
				$"FROM ({indexes}) WHERE (@Name IS NULL OR iname = @Name COLLATE NOCASE) GROUP BY tname, iname ORDER BY tname, iname";
		return head + "cname AS column_name, pos AS ordinal_position, 36 AS KeyType, iname AS index_name " +
			$"FROM ({indexes}) WHERE (@ConstraintName IS NULL OR iname = @ConstraintName COLLATE NOCASE) " +
			"AND (@Column IS NULL OR cname = @Column COLLATE NOCASE) ORDER BY tname, iname, pos";
	}
}
