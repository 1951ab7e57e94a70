/*
 * Static helpers for working with SqlCeDataReader and DataSet results and for building SQL text
 * fragments. Column numbers passed in are 1-based and converted to 0-based ordinals, so Spalte 1
 * reads ordinal 0. The value getters swallow conversion errors and return a default instead: "",
 * 0, 0.0 or DateTime.MinValue. The string helpers produce pieces meant to be concatenated into
 * statements such as those built by SQLServerCE.
 */
namespace ZENMEZO.Data
{
using System;
using System.Data.SqlServerCe;
using System.Data;
using ZENMEZO.Common;
public static class SQLUtilsCE
{
	public const string DefaultSQLCEPwd = "<default-db-password>";
	public const string SQLAnzahl = "COUNT(*)";

	public const string SelectFmt = "SELECT {0}";
	public const string SelectFmt2 = "SELECT {0} FROM {1} WHERE {2}";
	public const string DistinctFmt = "DISTINCT {0}";


	/// <summary>
	/// Used both to parse and to write dates in SQLHKDate.
	/// </summary>
	public const string SQLCELongDateTimeFormat = "MM.dd.yyyy HH:mm";

	public static bool QueryResultIsValid(SqlCeDataReader Q)
	{
		return !(Q.IsClosed);
	}

	public static bool QueryResultIsNull(SqlCeDataReader Q, int Spalte)
	{
		return Q.IsDBNull(Spalte-1);
	}

	public static string GetQueryResultString(this SqlCeDataReader Q, int Spalte)
	{
		string Result = "";
		// A closed reader yields the default; a DBNull value converts to "".
		if (QueryResultIsValid(Q))
		{
			try
			{
				Result = Convert.ToString(Q.GetValue(Spalte - 1));
			}
			catch
			{
			}
		}
		return Result;
	}

	public static int GetQueryResultInt(this SqlCeDataReader Q, int Spalte)
	{
		int Result = 0;
		if (QueryResultIsValid(Q))
		{
			try
			{
				// DBNull or a non-numeric value throws here and leaves the result at 0.
				Result = Convert.ToInt32(Q.GetValue(Spalte - 1));
			}
			catch
			{
			}
		}
		return Result;
	}

	public static double GetQueryResultReal(SqlCeDataReader Q, int Spalte)
	{
		double Result = 0;
		if (QueryResultIsValid(Q))
		{
			try
			{
				Result = Convert.ToDouble(Q.GetValue(Spalte - 1));
			}
			catch
			{
			}
		}
		return Result;
	}

	public static DateTime GetQueryResultDateTime(SqlCeDataReader Q, int Spalte)
	{
		DateTime Result = DateTime.MinValue;
		if (QueryResultIsValid(Q))
		{
			try
			{
				Result = Convert.ToDateTime(Q.GetValue(Spalte - 1));
			}
			catch
			{
			}
		}
		return Result;
	}

	public static int GetQueryColumns(this SqlCeDataReader Q)
	{
		return Q.FieldCount;
	}

	public static string GetQueryResultColName(SqlCeDataReader Q, int Spalte)
	{
		string Result = "";

		try
		{
			Result = Q.GetName(Spalte - 1).Trim();
		}
		catch
		{
		}
		return Result;
	}

	public static void DisposeReader(SqlCeDataReader Q)
	{
		if (Q != null)
		{
			if (!Q.IsClosed)
			{
				Q.Close();
			}
			Q.Dispose();
		}
	}

	/// <summary>
	/// Reads only the first table with 1-based row and column numbers. A zero or negative index
	/// throws inside the try and yields "".
	/// </summary>
	public static string GetDSResultString(this DataSet DS, int Zeile, int Spalte)
	{
		string Result = "";
	    if (DS != null)
			{
				try
				{
					if ((Zeile <= DS.Tables[0].Rows.Count) && (Spalte <= DS.Tables[0].Columns.Count))
					{
						Result = DS.Tables[0].Rows[Zeile-1][Spalte-1].ToString();
					}
				}
				catch
				{
				}
			}
		return Result;
	}

	public static string SQLDateSelectString(string FieldName)
	{
		return "CONVERT(nchar(10)," + FieldName + ",104)";
	}

	public static string SQLTimeSelectString(string FieldName)
	{
		return "CONVERT(nchar(5)," + FieldName + ",108)";
	}

	public static string SQLDateTimeSelectString(string FieldName)
	{
		// Concatenates a 10-character date part, a space and a 5-character time part of the same
		// field.
		return "CONVERT(nchar(10)," + FieldName + ",104)+' '+CONVERT(nchar(5)," + FieldName + ",108)";
	}

	public static string ReplaceSQLChar(string AscNr)
	{
		return SysUtils.HKString("+NCHAR(" + AscNr + ")+");
	} // ReplaceSQLChar

	public static string SQLHKString(this string Str)
	{
		string Ret;

		// An empty string becomes the unquoted keyword NULL rather than an empty literal.
		if (Str == "")
		{
			Ret = "NULL";
		}
		else
		{

			/* SQL kann kein ' verarbeiten! */
			Ret = SysUtils.StringReplace(Str, "'", ReplaceSQLChar("39"));
		    // Apostrophes and newlines are replaced by concatenated NCHAR calls built by
		    // ReplaceSQLChar; the whole text is then passed through HKString.
		    Ret = SysUtils.StringReplace(Ret, "\n", ReplaceSQLChar("13") + ReplaceSQLChar("10"));
			Ret = SysUtils.HKString(Ret);
		}
		return Ret;
	} // SQLHKString

	// wandelt einen String in einen SQL-Datums-String um
	public static string SQLHKDate(string DateStr)
	{
		// Blank or unparsable input leaves the result at "null". Otherwise the value is parsed and
		// written back in SQLCELongDateTimeFormat, then quoted by SQLHKString.
		string Ret = "null";
		DateStr = DateStr.Trim();
        try
		{
			if (DateStr != "")
			{
				Ret = SQLHKString(SysUtils.StrToDateTime(DateStr, SQLUtilsCE.SQLCELongDateTimeFormat).ToString(SQLUtilsCE.SQLCELongDateTimeFormat));
			}
		}
		catch
		{
		}
		return Ret;
	}

}

}
