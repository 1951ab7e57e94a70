using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using Xunit;
using ZENMEZO.Common;
using ZENMEZO.Data;

namespace ZENMEZO.Tests
{
	// What MAppCommon asks of SQLServerCE, on a new database in a temp folder, with the program's own SQL.
	public class DataTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own folder and database file, so no test sees another's rows or
		/// identities.
		/// </summary>
		readonly string Dir = Path.Combine(Path.GetTempPath(), "zdata" + Guid.NewGuid().ToString("N"));
		readonly SQLServerCE DB = new SQLServerCE();
		const string EDataFields = "AuftragId,FeldId,FeldValue,Created,Creator";
		int Rows;

		public DataTests()
		{
			Directory.CreateDirectory(Dir);
			DB.DataSource = Path.Combine(Dir, "mobil.sdf");
			DB.Password = "pw";
			Assert.True(DB.CreateSQLDatabase());
			Assert.True(DB.Connect());
			Assert.True(DB.ExecSQLStatement("CREATE TABLE MAuftrag (AuftragId INT,Status NCHAR(1),Termin DATETIME,Data1 NVARCHAR(255))"));
			Assert.True(DB.ExecSQLStatement("CREATE TABLE MData (MDataId INT IDENTITY,AuftragId INT,FeldId INT,FeldValue NVARCHAR(1024),Status NCHAR(1))"));
			Assert.True(DB.ExecSQLStatement("CREATE TABLE ExportData (Id INT IDENTITY,AuftragId INT,FeldId INT,FeldValue NVARCHAR(1024),FeldBlob NTEXT,Created DATETIME,Creator SMALLINT)"));
			Assert.True(DB.ExecSQLStatement("CREATE INDEX i_Auftrag_Termin ON MAuftrag (Termin)"));
		}

		public void Dispose()
		{
			// The open connection holds the .sdf file, so it must be closed before the folder can
			// be deleted.
			DB.DisConnect();
			Directory.Delete(Dir, true);
		}

		SqlCeDataReader Select(string what, string from, string where, string order)
		{
			SqlCeDataReader q = null;
			Assert.True(DB.SQLSelect(what, from, where, order, ref q));
			// Callers get the reader already on its first row. A query with no row fails here.
			Assert.True(q.Read());
			return q;
		}

		[Fact]
		public void NewDatabaseTakesRowsAndIdentities()
		{
			SQLServerCE other = new SQLServerCE { DataSource = Path.Combine(Dir, "none.sdf") };
			Assert.False(other.Connect());
			// Connect on a missing file neither succeeds nor creates the file.
			Assert.False(File.Exists(other.DataSource));
			// Not connected: the lookups fail without throwing.
			Assert.Equal(-1, other.SQLSelectCount("ExportData", ""));
			Assert.Equal("", other.GetSQLTableStringValue("ExportData", "Id", "1", "FeldValue", ref Rows));
			// Rows is -1 when not connected and 0 when connected but no row matches.
			Assert.Equal(-1, Rows);
			// The file already exists, so a second create fails.
			Assert.False(DB.CreateSQLDatabase());

			Assert.True(DB.SQLInsert("ExportData", EDataFields, "5,6,'a',GETDATE(),1"));
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "5,7,'b',GETDATE(),1"));
			Assert.Equal("2", DB.GetIdentityValue());
			// With identity_insert on, an explicit Id is taken. The next automatic Id follows the
			// highest, 10, giving 11.
			Assert.True(DB.ExecSQLStatement("set identity_insert ExportData on"));
			Assert.True(DB.SQLInsert("ExportData", EDataFields + ",Id", "6,1,'c',GETDATE(),1,10"));
			Assert.True(DB.ExecSQLStatement("set identity_insert ExportData off"));
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "6,2,'d',GETDATE(),1"));
			DB.SequenzName = "ExportData";
			Assert.Equal("11", DB.GetIdentityValue());

			Assert.True(DB.SQLUpdate("ExportData", "FeldValue='e'", "(AuftragId=5) and (FeldId=7)"));
			Assert.Equal("e", DB.GetSQLTableStringValue("ExportData", "Id", "2", "FeldValue", ref Rows));
			Assert.Equal(1, Rows);
			Assert.Equal("", DB.GetSQLTableStringValue("ExportData", "Id", "99", "FeldValue", ref Rows));
			Assert.Equal(0, Rows);
			Assert.Equal(6, DB.GetSQLTableIntegerValue("ExportData", "Id", "10", "AuftragId", ref Rows));
			Assert.True(DB.SQLDelete("ExportData", "AuftragId=5"));
			Assert.Equal(2, DB.SQLSelectCount("ExportData", ""));
		}

		[Fact]
		public void FailedStatementKeepsMessageAndBatchRollsBack()
		{
			Assert.False(DB.SQLInsert("Nix", "", "1"));
			Assert.True(DB.SQLExecError);
			Assert.Contains("Nix", DB.SQLErrorMsg);

			// Statements are split at "go" lines, and with true a failing statement rolls back
			// those before it. SQLExecStatement then holds the failing one.
			Assert.False(DB.ExecSQLBatch("INSERT INTO MData(AuftragId,FeldId) VALUES(1,1)\ngo\nINSERT INTO Nix VALUES(1)\ngo\n", true));
			Assert.Contains("Nix", DB.SQLExecStatement);
			Assert.Equal(0, DB.SQLSelectCount("MData", ""));
			// "go" with spaces around it still splits, and a statement may run over several lines.
			Assert.True(DB.ExecSQLBatch("INSERT INTO MData(AuftragId,FeldId) VALUES(1,1)\n go \nINSERT INTO MData(AuftragId,FeldId)\nVALUES(1,2)", true));
			Assert.Equal(2, DB.SQLSelectCount("MData", "AuftragId=1"));
		}

		[Fact]
		public void QuotesAndLineBreaksComeBackAsWritten()
		{
			Assert.True(DB.SQLInsert("MData", "AuftragId,FeldId,FeldValue", "1,40," + "Herr O'Neil\r\nEtage 2".SQLHKString()));
			Assert.True(DB.SQLInsert("MData", "AuftragId,FeldId,FeldValue", "1,41," + SQLUtilsCE.SQLHKString("a'b\nc")));
			Assert.True(DB.SQLInsert("MData", "AuftragId,FeldId,FeldValue", "1,42," + SQLUtilsCE.SQLHKString("")));
			// the program's clean-up after import: CR CR LF becomes CR LF in FeldId 40
			Assert.True(DB.SQLUpdate("MData", "FeldValue=replace(FeldValue,nchar(13)+nchar(13)+nchar(10),nchar(13)+nchar(10))", "FeldId=40"));
			Assert.Equal("Herr O'Neil\r\nEtage 2", DB.GetSQLTableStringValue("MData", "FeldId", "40", "FeldValue", ref Rows));
			Assert.Equal("a'b\r\nc", DB.GetSQLTableStringValue("MData", "FeldId", "41", "FeldValue", ref Rows));
			// An empty string is stored as NULL.
			Assert.Equal(1, DB.SQLSelectCount("MData", "FeldValue IS NULL"));
			// "Herr O'Neil" is 11 characters long.
			Assert.Equal("Herr O'Neil", Select("FeldValue+' '+FeldValue", "MData", "FeldId=40", "").GetQueryResultString(1).Substring(0, 11));
		}

		[Fact]
		public void WrittenDatesCompareSortAndReadBackAsDates()
		{
			// SQLHKDate swaps day and month: 05.02.2026 is written as '02.05.2026', the order in
			// which the database reads the literal.
			Assert.Equal("'02.05.2026 14:30'", SQLUtilsCE.SQLHKDate("05.02.2026 14:30"));
			Assert.True(DB.SQLInsert("MAuftrag", "AuftragId,Termin", "1," + SQLUtilsCE.SQLHKDate("05.02.2026 14:30")));
			Assert.True(DB.SQLInsert("MAuftrag", "AuftragId,Termin", "2," + SQLUtilsCE.SQLHKDate("28.01.2026 09:00")));
			Assert.True(DB.SQLInsert("MAuftrag", "AuftragId,Termin", "3," + SQLUtilsCE.SQLHKDate("10.12.2025 08:00")));
			// Style 104 reads dd.mm.yyyy. Only order 1 lies on or after 1 February.
			Assert.Equal(1, DB.SQLSelectCount("MAuftrag", "(Termin>=CONVERT(datetime,'01.02.2026',104))"));
			Assert.Equal(2, DB.SQLSelectCount("MAuftrag", "(Termin<=CONVERT(datetime,'28.01.2026 23:59',104))"));
			// Sorted by Termin: 3 (December 2025), 2, 1.
			SqlCeDataReader q = Select("AuftragId", "MAuftrag", "", "Termin");
			Assert.Equal(3, q.GetQueryResultInt(1));
			Assert.True(q.Read());
			Assert.Equal(2, q.GetQueryResultInt(1));
			Assert.Equal(new DateTime(2026, 2, 5, 14, 30, 0), SQLUtilsCE.GetQueryResultDateTime(Select("MAX(Termin)", "MAuftrag", "", ""), 1));
			Assert.Equal(new DateTime(2025, 12, 10, 8, 0, 0), SQLUtilsCE.GetQueryResultDateTime(Select("Termin", "MAuftrag", "AuftragId=3", ""), 1));
			Assert.Equal("28.01.2026 09:00", DB.GetSQLTableDateTimeValue("MAuftrag", "AuftragId", "2", "Termin", ref Rows));
			// A literal not passed through SQLHKDate is read month first. 31 is no month, so the
			// update fails.
			Assert.False(DB.SQLUpdate("MAuftrag", "Termin='31.01.2026 09:00'", "AuftragId=2"));
		}

		[Fact]
		public void DateFunctionsOfTheProgramsSelects()
		{
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "7,6,'x',GETDATE(),1"));
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "8,6,'y'," + SQLUtilsCE.SQLHKDate("01.01.2026 10:00") + ",1"));
			Assert.Equal(1, DB.SQLSelectCount("ExportData", "(AuftragId=7) and (FeldId=6) and (Created>GETDATE()-1)"));
			Assert.Equal(0, Select("DATEDIFF(dd,MAX(Created),GETDATE())", "ExportData", "(AuftragId=7)", "").GetQueryResultInt(1));
			// A datetime cast to FLOAT counts days from 1900-01-01, while ToOADate counts from
			// 1899-12-30. The +2 closes that gap, and column 2 is used because Id is column 1.
			Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0).ToOADate(),
				SQLUtilsCE.GetQueryResultReal(Select("Id,CONVERT(FLOAT,Created)+2", "ExportData", "AuftragId=8", ""), 2), 6);
			// Ids 1 and 2 qualify, and the descending order makes 2 the top one.
			Assert.Equal(2, Select("TOP (1) Id", "ExportData", "(Id<5) AND (FeldId BETWEEN 1 AND 79) AND ((FeldBlob IS NULL) OR (CONVERT(NVARCHAR,FeldBlob) IN('0','1')))", "Id DESC").GetQueryResultInt(1));
			string where = "(AuftragId NOT IN(SELECT AuftragId FROM MAuftrag)) AND (FeldId>0) AND (DATEDIFF(hh,Created,{0})>72)";
			// DATEDIFF(hh) counts hour boundaries. From 01.01 10:00 to 04.01 10:59 that is 72, not
			// above 72, so order 8 stays. Order 7 was created now, so its difference is negative.
			Assert.True(DB.SQLDelete("ExportData", string.Format(where, SQLUtilsCE.SQLHKDate("04.01.2026 10:59"))));
			Assert.Equal(2, DB.SQLSelectCount("ExportData", ""));
			// At 11:00 the count is 73, so order 8 is deleted.
			Assert.True(DB.SQLDelete("ExportData", string.Format(where, SQLUtilsCE.SQLHKDate("04.01.2026 11:00"))));
			Assert.Equal(1, DB.SQLSelectCount("ExportData", ""));
		}

		[Fact]
		public void ExportXmlAndCompactKeepTheRows()
		{
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "0,0,'1'," + SQLUtilsCE.SQLHKDate("05.02.2026 14:30") + ",1"));
			Assert.True(DB.SQLInsert("ExportData", EDataFields, "9,6,'a&b',GETDATE(),1"));
			string xml = Path.Combine(Dir, "EData.xml");
			Assert.True(DB.WriteXMLData("SELECT Id,AuftragId,FeldId,FeldValue,FeldBlob," + SQLUtilsCE.SQLDateTimeSelectString("Created") +
				" as Created,Creator FROM ExportData WHERE ((AuftragId=0) and (FeldId=0)) or (Id>0) ORDER BY Id", xml));
			DataSet ds = new DataSet();
			ds.ReadXml(xml);
			Assert.Equal(2, ds.Tables[0].Rows.Count);
			// Both rows have FeldBlob NULL and the XML read back has no column for it. Counting
			// rows and columns from 1, Created is column 5 and FeldValue column 4.
			Assert.Equal("05.02.2026 14:30", ds.GetDSResultString(1, 5));
			Assert.Equal("a&b", ds.GetDSResultString(2, 4));

			// Compacting with the same password leaves the connection open and the rows in place.
			Assert.True(DB.CompactSQLCEDatabase(DB.Password));
			Assert.True(DB.Connected);
			Assert.Equal(2, DB.SQLSelectCount("ExportData", ""));

			// A failed compaction reports false and keeps the password.
			SQLServerCE missing = new SQLServerCE { DataSource = Path.Combine(Dir, "none.sdf"), Password = "pw" };
			Assert.False(missing.CompactSQLCEDatabase("neu"));
			Assert.Equal("pw", missing.Password);
		}

		[Fact]
		public void SysUtilsRules()
		{
			Assert.Equal(12, "12".StrToIntDef(0));
			Assert.Equal(1024, SysUtils.StrToIntDef("40x", 1024));
			Assert.Equal(4, "4".StrToInt());
			Assert.Throws<FormatException>(() => "x".StrToInt());
			DateTime d = new DateTime(2026, 2, 5, 14, 30, 0);
			Assert.Equal("05.02.2026 14:30", d.DateTimeToStr());
			Assert.Equal(d, "05.02.2026 14:30".StrToDateTime());
			Assert.Equal(d.Date, SysUtils.StrToDateTime("05.02.2026"));
			Assert.Throws<FormatException>(() => SysUtils.StrToDateTime("2026x"));
			// An apostrophe becomes a concatenated NCHAR(39), and HKString adds the outer quotes.
			Assert.Equal("'a'+NCHAR(39)+'b'", SysUtils.HKString(SysUtils.StringReplace("a'b", "'", "'+NCHAR(39)+'")));
			// Copy counts from 1. A length past the end is cut off, and a start past the end gives
			// "".
			Assert.Equal("D", SysUtils.Copy("Typ:D", 5, 1));
			Assert.Equal("Typ:", SysUtils.Copy("Typ:", 1, 5));
			Assert.Equal("", SysUtils.Copy("Typ", 5, 1));
			Assert.Equal("0042", SysUtils.FillStr("42", 4, "0"));
			Assert.Equal("1,50", SysUtils.FloatToStr2(1.5));
			// 150 is 0x96.
			Assert.Equal("96", SysUtils.ByteToHexStr(150));
			Assert.Equal(150, SysUtils.HexStrToInt("96"));
			MemoryStream dest = new MemoryStream();
			SysUtils.StreamCopy(dest, new MemoryStream(new byte[] { 1, 2, 3 }));
			Assert.Equal(new byte[] { 1, 2, 3 }, dest.ToArray());
		}
	}
}
