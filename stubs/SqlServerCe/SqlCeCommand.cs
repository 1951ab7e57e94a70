// Stand-in for System.Data.SqlServerCe (SQL Server Compact): SqlCeCommand, SqlCeDataReader and
// SqlCeDataAdapter run the program's SQL CE statements, translated by SqlCeDialect, on SQLite
// through Mono.Data.Sqlite.
namespace System.Data.SqlServerCe
{
using System.Collections.Generic;
using Mono.Data.Sqlite;

public class SqlCeCommand
{
	public SqlCeConnection Connection { get; set; }
	public string CommandText { get; set; }

	string Table;

	internal SqliteCommand Translated()
	{
		return new SqliteCommand(SqlCeDialect.Translate(CommandText, TextColumns, out Table), Connection.Db);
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
			int n = c.ExecuteNonQuery();
			Done();
			return n;
		}
	}

	public SqlCeDataReader ExecuteReader()
	{
		SqlCeDataReader r = new SqlCeDataReader(Translated().ExecuteReader());
		Done();
		return r;
	}
}

public class SqlCeDataReader : IDisposable
{
	readonly SqliteDataReader R;

	internal SqlCeDataReader(SqliteDataReader r)
	{
		R = r;
	}

	public int FieldCount { get { return R.FieldCount; } }
	public bool IsClosed { get { return R.IsClosed; } }
	public int RecordsAffected { get { return R.RecordsAffected; } }

	public bool Read()
	{
		return R.Read();
	}

	public string GetName(int i)
	{
		return R.GetName(i);
	}

	public object GetValue(int i)
	{
		return R.GetValue(i);
	}

	public bool IsDBNull(int i)
	{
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
		using (SqliteDataAdapter a = new SqliteDataAdapter(SelectCommand.Translated()))
			return a.Fill(dataSet);
	}
}
}
