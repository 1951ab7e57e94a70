// Stand-in for System.Data.SqlServerCe (SQL Server Compact): SqlCeCommand, SqlCeDataReader and
// SqlCeDataAdapter run the program's SQL CE statements, translated by SqlCeDialect, on SQLite
// through Mono.Data.Sqlite. As in SQL Server Compact, a command whose Transaction is not the connection's
// open transaction runs in autocommit mode (here on a connection of its own), and a reader has no row
// before Read.
namespace System.Data.SqlServerCe
{
using System.Collections.Generic;
using Mono.Data.Sqlite;

public class SqlCeCommand
{
	public SqlCeConnection Connection { get; set; }
	public string CommandText { get; set; }
	public SqlCeTransaction Transaction { get; set; }

	string Table;

	internal SqliteCommand Translated()
	{
		SqliteConnection db = Connection.Db;
		if (Connection.Active != null && Transaction != Connection.Active)
			db = SqlCeConnection.OpenFile(Connection.File);
		return new SqliteCommand(SqlCeDialect.Translate(CommandText, TextColumns, out Table), db);
	}

	// Closes the autocommit connection of a command outside the open transaction.
	internal void Release(SqliteCommand c)
	{
		if (c.Connection != Connection.Db)
			c.Connection.Close();
	}

	// After CREATE/ALTER TABLE the table's DATETIME columns get their triggers.
	void Done()
	{
		if (Table != null)
			SqlCeDialect.AddDateTriggers(Connection.Db, Table);
	}

	HashSet<string> TextColumns()
	{
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		using (SqliteCommand c = new SqliteCommand("SELECT p.name FROM sqlite_master m, pragma_table_info(m.name) p " +
			"WHERE m.type='table' AND (p.type LIKE '%CHAR%' OR p.type LIKE '%TEXT%')", Connection.Db))
		using (SqliteDataReader r = c.ExecuteReader())
			while (r.Read())
				names.Add(r.GetString(0));
		return names;
	}

	public int ExecuteNonQuery()
	{
		using (SqliteCommand c = Translated())
		{
			int n;
			try { n = c.ExecuteNonQuery(); } finally { Release(c); }
			Done();
			return n;
		}
	}

	public SqlCeDataReader ExecuteReader()
	{
		SqliteCommand c = Translated();
		SqlCeDataReader r = new SqlCeDataReader(c.ExecuteReader(c.Connection != Connection.Db ? CommandBehavior.CloseConnection : CommandBehavior.Default));
		Done();
		return r;
	}
}

public class SqlCeDataReader : IDisposable
{
	readonly SqliteDataReader R;
	bool OnRow;

	internal SqlCeDataReader(SqliteDataReader r)
	{
		R = r;
	}

	public int FieldCount { get { return R.FieldCount; } }
	public bool IsClosed { get { return R.IsClosed; } }
	// -1 for a SELECT, as SQL Server Compact answers.
	public int RecordsAffected { get { return R.FieldCount > 0 ? -1 : R.RecordsAffected; } }

	public bool Read()
	{
		return OnRow = R.Read();
	}

	void CheckRow()
	{
		if (!OnRow)
			throw new InvalidOperationException("No data exists for the row/column.");
	}

	public string GetName(int i)
	{
		return R.GetName(i);
	}

	public object GetValue(int i)
	{
		CheckRow();
		return R.GetValue(i);
	}

	public bool IsDBNull(int i)
	{
		CheckRow();
		return R.IsDBNull(i);
	}

	public void Close()
	{
		R.Close();
	}

	public void Dispose()
	{
		R.Dispose();
	}
}

public class SqlCeDataAdapter
{
	public SqlCeCommand SelectCommand { get; set; }

	public int Fill(DataSet dataSet)
	{
		SqliteCommand c = SelectCommand.Translated();
		using (SqliteDataAdapter a = new SqliteDataAdapter(c))
			try { return a.Fill(dataSet); } finally { SelectCommand.Release(c); }
	}
}
}
