/*
 * Wraps one SQL Server Compact database connection and builds and runs SQL text on it, keeping the
 * last statement, the error state and the affected-row count as public or protected fields.
 * Connect opens the connection from DataSource and Password. The query helpers assemble a
 * statement into SQLExecStatement, then run it through the single shared Command, either as a
 * reader (ExecSQL) or as a non-query (ExecSQLStatement). A failure only sets SQLExecError and
 * SQLErrorMsg via SetSQLErrorMsg and returns false, so callers must check the result and may call
 * ShowSQLErrorMsg. Transactions, the data adapter and the shared reader QTmp all reuse the same
 * Command.
 */
namespace ZENMEZO.Data
{
using System;
using System.Collections;
using System.Data.SqlServerCe;
using System.Data;
using ZENMEZO.Common;

public class SQLServerCE
{
	/// <summary>
	/// The one connection behind Command and Adapter; Connect and DisConnect reopen and close it
	/// rather than replacing it.
	/// </summary>
	protected SqlCeConnection Connection;
	protected SqlCeCommand Command;
	/// <summary>
	/// Reader shared by SQLSelectCount and the GetSQLTable*Value methods; each of them closes it
	/// before returning.
	/// </summary>
	protected SqlCeDataReader QTmp;
	protected SqlCeDataAdapter Adapter;
	protected SqlCeTransaction Transaction;
	protected int RecordsAffected;
	protected string ConnectionStringFormat = string.Empty;

	public SqlCeDataReader QResultSet;
    public DataSet DataSet;

    public string SQLExecStatement = string.Empty;
	public string SQLErrorMsg = string.Empty;
	/// <summary>
	/// Sets the error flag as well as the message, so one failed call keeps SQLExecError true until
	/// a later successful ExecSQL or a DisConnect clears it.
	/// </summary>
	public string SQLNow = "GETDATE()";

	public string DataSource = string.Empty;
	public string UserId = string.Empty;
	public string Password = string.Empty;
	public bool Connected;
	public bool SQLExecError;
	public string SequenzName = string.Empty;


	protected void SetSQLErrorMsg(string Msg)
	{
		SQLErrorMsg = Msg;
		SQLExecError = true;
	}

	/// <summary>
	/// Runs SQLExecStatement as a reader. When not connected it returns false without setting any
	/// error message, so an empty SQLErrorMsg with a false result means no connection.
	/// </summary>
	protected bool ExecSQL(ref SqlCeDataReader ResultSet)
	{
		if (Connected)
		{
			try
			{
				Command.CommandText = SQLExecStatement;
				ResultSet = Command.ExecuteReader();
				RecordsAffected = ResultSet.RecordsAffected;
				SQLExecError = false;
			}
			catch (Exception E)
			{
				SetSQLErrorMsg(E.Message);
			}
		}
		return (Connected && !SQLExecError);
	}


	public SQLServerCE()
	{
	Connection = new SqlCeConnection();
	Command = new SqlCeCommand();
	Command.Connection = Connection;

	Adapter = new SqlCeDataAdapter();
	Adapter.SelectCommand = Command;

    DataSet = new System.Data.DataSet();

    DataSource = "";
	UserId = "";
	Password = "";
	// {0} receives DataSource and {1} receives Password in Connect, CreateSQLDatabase and
	// CompactSQLCEDatabase.
	ConnectionStringFormat = "data source = {0}; password = {1}; locale identifier=1031";
	}

  	/// <summary>
  	/// Closes both readers before the connection.
  	/// </summary>
  	~SQLServerCE()
	{
		if (QResultSet != null)
		{
			QResultSet.Close();
		}
		if (QTmp != null)
		{
			QTmp.Close();
		}
		DisConnect();
	}

	public bool CreateSQLDatabase()
	{
		bool Res = false;
		// Creates the database file named by DataSource with the current Password; the engine is
		// disposed whether or not creation succeeded.
		SqlCeEngine Engine = new SqlCeEngine(String.Format(ConnectionStringFormat,DataSource,Password));
		try
		{
			Engine.CreateDatabase();
			Res = true;
		}
		catch (Exception E)
		{
			SetSQLErrorMsg(E.Message);
		}
		Engine.Dispose();
		return Res;
	}

	/// <summary>
	/// The connection must be closed while compacting, so it is closed first and reopened
	/// afterwards only if it was open before. Password changes to NewPwd only when Compact
	/// succeeds. The result is false if either the compact or the reconnect fails.
	/// </summary>
	public bool CompactSQLCEDatabase(String NewPwd)
	{
		SqlCeEngine Engine;
		bool Res = false;
		bool WasConnected;

		WasConnected = Connected;
		DisConnect();

		Engine = new SqlCeEngine(String.Format(ConnectionStringFormat,DataSource,Password));
		try
		{
			Engine.Compact(String.Format("password = {0};",NewPwd));
			Password = NewPwd;
			Res = true;
		}
		catch (Exception E)
		{
			SetSQLErrorMsg(E.Message);
		}
		if (WasConnected)
		  Res = Connect() && Res;
		Engine.Dispose();
		return Res;
	}


	public bool Connect()
	{
	// Closing first makes a second call reopen the connection with the current DataSource and
	// Password instead of failing on an open connection.
	SQLExecStatement = "";
	try
	{
	Connection.Close();
	Connected = false;
	Connection.ConnectionString = String.Format(ConnectionStringFormat,DataSource,Password);
	Connection.ConnectionString = Connection.ConnectionString + "; persist security info=false";
	Connection.Open();
	Connected = true;
	}
	catch (Exception E)
	{
	SetSQLErrorMsg(E.Message);
	}
	return Connected;
	}

	public bool DisConnect()
	{
	try
	{
	Connection.Close();
	SQLExecError = false;
	Connected = false;
	}
	catch (Exception E)
	{
	SetSQLErrorMsg(E.Message);
	}
	return !Connected;
	}

	public bool SetDefaultDB(string DBName)
	{
	bool Res = false;
	try
	{
	Connection.ChangeDatabase(DBName);
	Res = true;
	}
	catch (Exception E)
	{
	SetSQLErrorMsg(E.Message);
	}
	return Res;
	}

	public bool ExecSQLServer(ref SqlCeDataReader ResultSet)
	{
		return ExecSQL(ref ResultSet);
	}

	/// <summary>
	/// Sets SQLExecStatement before executing, so ShowSQLErrorMsg shows the failed text. This
	/// method does not check Connected.
	/// </summary>
	public bool ExecSQLStatement(string Statement)
	{
		bool Res = false;
		SQLExecStatement = Statement;
		Command.CommandText = Statement;
		try
		{
			RecordsAffected = Command.ExecuteNonQuery();
			Res = true;
		}
		catch (Exception E)
		{
			SetSQLErrorMsg(E.Message);
		}
		return Res;
	}


	public bool BeginTransaction()
	{
		try
		{
			// Binds the transaction to the shared Command, so every later statement from this
			// object runs inside it until commit or rollback.
			Transaction = this.Connection.BeginTransaction();
			Command.Transaction = Transaction;
			return true;
		}
		catch
		{
			return false;
		}
	}

	public bool CommitTransaction()
	{
		try
		{
			// Unbinds the Command first, so later statements do not refer to the finished
			// transaction even if Commit throws.
			Command.Transaction = null;
			Transaction.Commit();
			return true;
		}
		catch
		{
			return false;
		}
	}

	public bool RollbackTransaction()
	{
		try
		{
			Command.Transaction = null;
			Transaction.Rollback();
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Splits the batch on newlines and treats a line that reads "go" (trimmed, any case) as a
	/// separator. For example, "CREATE TABLE a(x int)\nGO\nINSERT INTO a VALUES(1)" runs two
	/// statements. Text after the last separator runs at the end. Execution stops at the first
	/// failure, and with WithTransaction everything is then rolled back.
	/// </summary>
	public bool ExecSQLBatch(string BatchStatements,bool WithTransaction)
	{
		 bool Res;
		 int i;
		 string Statement;
		 ArrayList Lines = new ArrayList();

		Statement = "";
		if (WithTransaction)
		{
			Res = BeginTransaction();
		}
		else
		{
			Res = true;
		}
		try
		{
			Lines.AddRange(BatchStatements.Split('\n'));
			i = 0;
			while (Res && (i < Lines.Count))
			{
				if (Lines[i].ToString().Trim().ToLower() == "go")
				{
					Res = ExecSQLStatement(Statement.Trim());
					if (Res)
					{
						Statement = "";
					}
				}
				else
				{
					Statement = Statement + Lines[i].ToString().Trim() + "\n";
				}
				i++;
			}
			Statement = Statement.Trim();
			if (Res)
			{
			    if (Statement != "")
			    {
			       Res = ExecSQLStatement(Statement);
			    }
			}
		}
		catch
		{
			Res = false;
		}
		if (Res)
		{
			if (WithTransaction)
			{
				Res = CommitTransaction();
			}
		}
		if (!Res)
		{
			if (WithTransaction)
			{
				// Keeps the text of the failing statement across the rollback so the error display
				// still shows it.
				Statement = SQLExecStatement;
				RollbackTransaction();
				SQLExecStatement = Statement;
			}
		}
		return Res;
	}

	// Menge von Datensätzen zählen
	public int SQLSelectCount(string From, string Where)
	{
		// -1 signals a failed query or no row returned.
		int Result = -1;

		if (SQLSelect(SQLUtilsCE.SQLAnzahl, From, Where, "", ref QTmp))
		{
			if (QTmp.Read())
			{
				Result = SQLUtilsCE.GetQueryResultInt(QTmp, 1);
			}
		}
		if (QTmp != null)
			QTmp.Close();
		return Result;
	} // SQLSelectCount


	/*! 
     * Execute Select.
     * @param What which field
     * @param From from which table
     * @param Where where condition
     * @param Order order by fields
     * @param ResultSet Result of select statement
     * @return true if success
     */

	public bool SQLSelect(string What, string From, string Where, string Order, ref SqlCeDataReader ResultSet)
	{
		// Empty What becomes "*"; each of FROM, WHERE and ORDER BY is appended only when its part
		// is non-empty. For example, ("ID","T","ID>1","") gives "SELECT ID FROM T WHERE ID>1".
		What = What.Trim();
		From = From.Trim();
		Where = Where.Trim();
		Order = Order.Trim();
		if (What == "")
		{
			SQLExecStatement = String.Format(SQLUtilsCE.SelectFmt,'*');
		}
		else
		{
			SQLExecStatement = String.Format(SQLUtilsCE.SelectFmt,What);
		}
		if (From != "")
		{
			SQLExecStatement = SQLExecStatement + " FROM "+From;
		}
		if (Where != "")
		{
			SQLExecStatement = SQLExecStatement + " WHERE " + Where;
		}
		if (Order != "")
		{
			SQLExecStatement = SQLExecStatement + " ORDER BY " + Order;
		}
        return ExecSQL(ref ResultSet);
	} // SQLSelect

	public bool SQLInsert(string TabName, string Fields, string NewValues)
	{
		bool Result;

		// No statement is run without a table and values; Fields is optional, in which case VALUES
		// must list every column in table order.
		if ((TabName != "") && (NewValues != ""))
		{
			SQLExecStatement = "INSERT INTO " + TabName;
			if (Fields != "")
			{
				SQLExecStatement = SQLExecStatement + "(" + Fields + ")";
			}
			SQLExecStatement = SQLExecStatement +"\nVALUES(" +NewValues + ")";
		    Result = ExecSQLStatement(SQLExecStatement);
		}
		else
		{
			Result = false;
		}
		return Result;
	} // SQLInsert

	public bool SQLUpdate(string TabName, string What, string Where)
	{
		bool Result;

		if ((TabName != "") && (What != ""))
		{
			SQLExecStatement = "UPDATE " + TabName + " SET " + What;
			if (Where != "")
			{
				SQLExecStatement = SQLExecStatement + " WHERE " + Where;
			}
			Result = ExecSQLStatement(SQLExecStatement);
		}
		else
		{
			Result = false;
		}
		return Result;
	} // SQLUpdate

	public bool SQLDelete(string TabName, string Where)
	{
		bool Result;

		if (TabName != "")
		{
			SQLExecStatement = "DELETE FROM " + TabName;
			if (Where != "")
			{
				SQLExecStatement = SQLExecStatement + " WHERE " + Where;
			}
			Result = ExecSQLStatement(SQLExecStatement);
		}
		else
		{
			Result = false;
		}
		return Result;
	} // SQLDelete


	public bool GetSQLTableValueSet(string TableName, string IdField, string IdValue, string ValueField)
	{
		bool Result;
		string WhereStr;

		// "?" gives no WHERE clause. Otherwise a field and value such as "ID","5" give "ID=5". The
		// reader is left open in QTmp for the caller to read and close.
		if (IdField == "?")
		{
			WhereStr = "";
		}
		else if (IdField == "")
		{
			WhereStr = IdField;
		}
		else
		{
			WhereStr = IdField + "=" + IdValue;
		}
		Result = SQLSelect(ValueField, TableName, WhereStr, "", ref QTmp);
		return Result;
	}

	public string GetSQLTableStringValue(string TableName, string IdField, string IdValue, string ValueField, ref int Rows)
	{
		string Result = "";

		if (GetSQLTableValueSet(TableName, IdField, IdValue, ValueField))
		{
			// Rows is -1 when the query fails, 0 when no row comes back and 1 otherwise; only the
			// first column of the first row is returned.
			Rows = 0;
			if (QTmp.Read())
			{
				Rows = 1;
				Result = SQLUtilsCE.GetQueryResultString(QTmp, 1);
			}
		}
		else
		  Rows = -1;
		if (QTmp != null)
			QTmp.Close();
		return Result;
	} // GetSQLTableStringValue

	public int GetSQLTableIntegerValue(string TableName, string IdField, string IdValue, string ValueField, ref int Rows)
	{
		int Result = 0;

		if (GetSQLTableValueSet(TableName, IdField, IdValue, ValueField))
		{
			Rows = 0;
			if (QTmp.Read())
			{
				Rows = 1;
				Result = SQLUtilsCE.GetQueryResultInt(QTmp, 1);
			}
		}
		else
		  Rows = -1;
		if (QTmp != null)
			QTmp.Close();
		return Result;
	} // GetSQLTableIntegerValue

	public string GetSQLTableDateTimeValue(string TableName, string IdField, string IdValue, string ValueField, ref int Rows)
	{
		// The field is wrapped so the server returns date and time as one string.
		return GetSQLTableStringValue(TableName, IdField, IdValue, SQLUtilsCE.SQLDateTimeSelectString(ValueField), ref Rows);

	} // GetSQLTableDateTimeValue

	public string GetIdentityValue()
	{
		string Result;
		SqlCeDataReader QIdentity = null;

		// The text "null" is returned when there is no identity value, so the result can be placed
		// straight into SQL.
		Result = "null";
		string LastIdentifier = GetIdentityBefehl();
		if (LastIdentifier != "")
		{
			// With an empty From this runs, for example, "SELECT @@IDENTITY".
			if (SQLSelect(LastIdentifier, "", "", "", ref QIdentity) && QIdentity.Read())
			{
				Result = SysUtils.IntToStr(SQLUtilsCE.GetQueryResultInt(QIdentity, 1));
			}
			if (QIdentity != null)
				QIdentity.Close();
		}
		return Result;
	}

	public string GetIdentityBefehl()
	{
		string Result;

		// Without SequenzName it asks for the last identity created on this connection; with one,
		// the current identity of that table.
		if (SequenzName == "")
		{
			Result = "@@IDENTITY";
		}
		else
		{
			Result = "IDENT_CURRENT('" + SequenzName + "')";
		}
		return Result;
	}

	// Die Daten der SQL-Anweisung in eine XML-Datei schreiben
	public bool WriteXMLData(String SQL, String XMLFileName)
	{
		try
		{
        	// Reset clears tables from earlier calls. The Adapter selects through the shared
        	// Command, so this overwrites its CommandText but not SQLExecStatement. Errors are
        	// swallowed without setting SQLErrorMsg.
        	DataSet.Reset();
		    Command.CommandText = SQL;
		    Adapter.Fill(DataSet);
		    DataSet.WriteXml(XMLFileName);
            return true;
		}
		catch
		{
		    return false;
		}  
	} // WriteXMLData

    public void ShowSQLErrorMsg()
	{
	 if (SQLExecError)
	 {
	   MessageDlg.ShowErrorMsg(SQLErrorMsg + "\n\nSQL-Befehl:\n" + SQLExecStatement);
	 }
	}
} // SQLServerCE
}
