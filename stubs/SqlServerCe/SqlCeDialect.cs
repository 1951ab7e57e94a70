// Stand-in for SQL Server Compact's SQL dialect: turns the SQL CE statements the program sends into
// SQLite statements and gives SQLite the functions it lacks. DATETIME values are kept as
// 'yyyy-MM-dd HH:mm:ss' text (written strings are read as SQL CE reads them, MM.dd.yyyy HH:mm),
// so they compare, sort and MAX as dates and Mono.Data.Sqlite reads them back as DateTime.
namespace System.Data.SqlServerCe
{
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

static class SqlCeDialect
{
	static readonly Regex Tokens = new Regex(@"N?'(?:[^']|'')*'|\[[^\]]*\]|@@\w+|[\p{L}_#][\w#$]*|\d+(?:\.\d+)?|<>|<=|>=|!=|\|\||\S");
	static readonly string[] StringFunctions = { "NCHAR", "CHAR", "REPLACE", "SUBSTRING", "UPPER", "LOWER", "LTRIM", "RTRIM" };
	const RegexOptions I = RegexOptions.IgnoreCase;

	// Table is set for CREATE/ALTER TABLE: its DATETIME columns need triggers afterwards.
	internal static string Translate(string sql, Func<HashSet<string>> textColumns, out string table)
	{
		table = null;
		if (Regex.IsMatch(sql, @"^\s*SET\s+IDENTITY_INSERT\b", I))
			return "SELECT 0 WHERE 0";	// SQLite takes given values for INTEGER PRIMARY KEY columns anyway
		Match m = Regex.Match(sql, @"^\s*(?:CREATE|ALTER)\s+TABLE\s+(\w+)", I);
		if (m.Success)
		{
			table = m.Groups[1].Value;
			sql = Regex.Replace(sql, @"\bINT\s+IDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
			// SQL CE compares text without regard to case
			return Regex.Replace(sql, @"\b(N?VARCHAR|N?CHAR|NTEXT)\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", I);
		}
		List<string> t = new List<string>();
		foreach (Match x in Tokens.Matches(sql))
			t.Add(x.Value);
		StringBuilder o = new StringBuilder();
		string limit = null;
		HashSet<string> text = null;
		for (int i = 0; i < t.Count; i++)
		{
			string s = t[i], u = s.ToUpperInvariant();
			bool call = i + 1 < t.Count && t[i + 1] == "(";
			if (u == "GETDATE" && call)
			{
				string days = "0";
				i += 2;
				if (i + 2 < t.Count && (t[i + 1] == "-" || t[i + 1] == "+") && char.IsDigit(t[i + 2][0]))
				{
					days = t[i + 1] + t[i + 2];	// GETDATE()-1: a day earlier
					i += 2;
				}
				s = "ce_getdate(" + days + ")";
			}
			else if (u == "CONVERT" && call)
			{
				string type = "";
				int j = i + 2;
				for (int d = 0; d > 0 || t[j] != ","; j++)
				{
					d += t[j] == "(" ? 1 : t[j] == ")" ? -1 : 0;
					type += t[j];
				}
				s = "ce_convert('" + type + "',";
				i = j;
			}
			else if (u == "DATEDIFF" && call)
			{
				s = "ce_datediff('" + t[i + 2] + "',";
				i += 3;
			}
			else if (u == "IDENT_CURRENT" && call)
			{
				s = "(SELECT seq FROM sqlite_sequence WHERE name=" + t[i + 2] + ")";
				i += 3;
			}
			else if (u == "TOP")
			{
				limit = call ? t[i + 2] : t[i + 1];
				i += call ? 3 : 1;
				continue;
			}
			else if (u == "NCHAR" && call)
				s = "char";
			else if (u == "@@IDENTITY")
				s = "last_insert_rowid()";
			else if (s == "+" && (Stringy(t, i - 1, true, textColumns, ref text) || Stringy(t, i + 1, false, textColumns, ref text)))
				s = "||";
			else if (s.StartsWith("N'"))
				s = s.Substring(1);
			o.Append(s).Append(' ');
		}
		if (limit != null)
			o.Append("LIMIT ").Append(limit);
		return o.ToString();
	}

	// Whether the operand of '+' at t[i] is text: a string literal, a text function or a text column.
	static bool Stringy(List<string> t, int i, bool before, Func<HashSet<string>> textColumns, ref HashSet<string> text)
	{
		if (i < 0 || i >= t.Count)
			return false;
		string s = t[i];
		if (s[0] == '\'' || s.StartsWith("N'"))
			return true;
		if (before && s == ")")
		{
			for (int d = 0; ; i--)
			{
				d += t[i] == ")" ? 1 : t[i] == "(" ? -1 : 0;
				if (d == 0)
					break;
			}
			return i > 0 && StringFunction(t, i - 1);
		}
		if (!before && i + 1 < t.Count && t[i + 1] == "(")
			return StringFunction(t, i);
		if (!char.IsLetter(s[0]) && s[0] != '[')
			return false;
		if (text == null)
			text = textColumns();
		return text.Contains(s.Trim('[', ']'));
	}

	static bool StringFunction(List<string> t, int f)
	{
		string n = t[f].ToUpperInvariant();
		return Array.IndexOf(StringFunctions, n) >= 0 || n == "CONVERT" && Regex.IsMatch(t[f + 2], "^(N?(VAR)?CHAR|NTEXT)", I);
	}

	// Values written to a DATETIME column are stored in the canonical form; one SQL CE cannot read
	// as a date fails the statement.
	internal static void AddDateTriggers(SqliteConnection db, string table)
	{
		List<string> cols = new List<string>();
		using (SqliteCommand c = new SqliteCommand("SELECT name FROM pragma_table_info(@t) WHERE type LIKE 'DATETIME%'", db))
		{
			c.Parameters.AddWithValue("@t", table);
			using (SqliteDataReader r = c.ExecuteReader())
				while (r.Read())
					cols.Add(r.GetString(0));
		}
		foreach (string col in cols)
			foreach (string ev in new[] { "INSERT", "UPDATE OF " + col })
				using (SqliteCommand c = new SqliteCommand(string.Format(
					"CREATE TRIGGER IF NOT EXISTS ce_{0}_{1}_{2} AFTER {3} ON {0} WHEN NEW.{1} IS NOT NULL BEGIN " +
					"SELECT RAISE(ABORT, 'Fehler beim Konvertieren in DATETIME: {1}') WHERE ce_dt(NEW.{1}) IS NULL; " +
					"UPDATE {0} SET {1}=ce_dt(NEW.{1}) WHERE rowid=NEW.rowid; END", table, col, ev[0], ev), db))
					c.ExecuteNonQuery();
	}

	internal static void RegisterFunctions()
	{
		foreach (Type f in new[] { typeof(GetDate), typeof(Dt), typeof(ConvertTo), typeof(DateDiff) })
			SqliteFunction.RegisterFunction(f);
	}

	static readonly string[] Mdy = { "M.d.yyyy H:mm:ss", "M.d.yyyy H:mm", "M.d.yyyy" };
	static readonly string[] Dmy = { "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm", "d.M.yyyy" };
	static readonly string[] Iso = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" };

	// A date as SQL CE reads it: canonical text or MM.dd.yyyy[ HH:mm[:ss]] (dd.MM.yyyy with style 104).
	static DateTime? ParseDate(object v, bool dmy)
	{
		DateTime d;
		string s = (v as string ?? "").Trim();
		if (DateTime.TryParseExact(s, Iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ||
			DateTime.TryParseExact(s, dmy ? Dmy : Mdy, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
			return d;
		return null;
	}

	static object Canonical(DateTime? d)
	{
		return d.HasValue ? d.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
	}

	// ce_getdate(days): GETDATE() plus days
	[SqliteFunction(Name = "ce_getdate", Arguments = 1, FuncType = FunctionType.Scalar)]
	class GetDate : SqliteFunction
	{
		public override object Invoke(object[] a)
		{
			return Canonical(DateTime.Now.AddDays(Convert.ToDouble(a[0])));
		}
	}

	// ce_dt(value): the canonical form of a value written to a DATETIME column
	[SqliteFunction(Name = "ce_dt", Arguments = 1, FuncType = FunctionType.Scalar)]
	class Dt : SqliteFunction
	{
		public override object Invoke(object[] a)
		{
			return Canonical(ParseDate(a[0], false));
		}
	}

	// ce_convert('type', value[, style]): CONVERT for datetime (style 104 dd.MM.yyyy), FLOAT (days
	// since 1900-01-01) and text types (style 104 dd.MM.yyyy, 108 HH:mm:ss; nchar(n) cut to n)
	[SqliteFunction(Name = "ce_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
	class ConvertTo : SqliteFunction
	{
		public override object Invoke(object[] a)
		{
			string type = ((string)a[0]).ToLowerInvariant();
			long style = a.Length > 2 ? Convert.ToInt64(a[2]) : 0;
			if (a[1] is DBNull)
				return null;
			if (type.StartsWith("datetime"))
				return Canonical(ParseDate(a[1], style == 104));
			DateTime? d = ParseDate(a[1], false);
			if (type == "float")
				return d.HasValue ? (d.Value - new DateTime(1900, 1, 1)).TotalDays : Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
			string s = d.HasValue && style == 104 ? d.Value.ToString("dd.MM.yyyy") : d.HasValue && style == 108 ? d.Value.ToString("HH:mm:ss")
				: Convert.ToString(a[1], CultureInfo.InvariantCulture);
			Match n = Regex.Match(type, @"\((\d+)\)");
			return n.Success && s.Length > int.Parse(n.Groups[1].Value) ? s.Substring(0, int.Parse(n.Groups[1].Value)) : s;
		}
	}

	// ce_datediff('dd'|'hh'|'mi'|'ss', a, b): boundaries crossed from a to b, as DATEDIFF counts
	[SqliteFunction(Name = "ce_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
	class DateDiff : SqliteFunction
	{
		public override object Invoke(object[] a)
		{
			DateTime? from = ParseDate(a[1], false), to = ParseDate(a[2], false);
			string part = ((string)a[0]).ToLowerInvariant();
			long unit = part.StartsWith("d") ? TimeSpan.TicksPerDay : part.StartsWith("h") ? TimeSpan.TicksPerHour
				: part == "mi" || part.StartsWith("n") || part == "minute" ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerSecond;
			if (!from.HasValue || !to.HasValue)
				return null;
			return to.Value.Ticks / unit - from.Value.Ticks / unit;
		}
	}
}
}
