// Stand-in for System.Data.SqlServerCe (SQL Server Compact): SqlCeConnection, SqlCeTransaction and
// SqlCeEngine hand on to SQLite through Mono.Data.Sqlite; the .sdf file is an SQLite file.
namespace System.Data.SqlServerCe
{
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

public class SqlCeConnection
{
	internal SqliteConnection Db;
	internal string File;
	// The transaction that BeginTransaction opened and that is not yet committed or rolled back.
	internal SqlCeTransaction Active;

	public string ConnectionString { get; set; }

	static SqlCeConnection()
	{
		SqlCeDialect.RegisterFunctions();
	}

	// "data source = x; password = y; locale identifier=1031": the data source is taken (with the
	// device's backslashes as this system's separators), the password is accepted as given (SQLite
	// cannot enforce it), the locale is ignored.
	internal static string FileOf(string connectionString)
	{
		string file = Regex.Match(connectionString, @"data source\s*=\s*([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value;
		return file.Trim().Replace('\\', Path.DirectorySeparatorChar);
	}

	// Like SQL Server Compact, a missing file is an error, not a new database.
	internal static SqliteConnection OpenFile(string file)
	{
		SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ToString());
		db.Open();
		return db;
	}

	public void Open()
	{
		File = FileOf(ConnectionString);
		Db = OpenFile(File);
	}

	public void Close()
	{
		if (Db != null)
			Db.Close();
		Db = null;
	}

	// Deferred, so that a command outside the transaction can still write until the transaction does.
	public SqlCeTransaction BeginTransaction()
	{
		return Active = new SqlCeTransaction(this, Db.BeginTransaction(IsolationLevel.ReadCommitted));
	}

	public void ChangeDatabase(string databaseName)
	{
		Db.ChangeDatabase(databaseName);
	}
}

public class SqlCeTransaction
{
	readonly SqlCeConnection Connection;
	readonly SqliteTransaction Tx;

	internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction tx)
	{
		Connection = connection;
		Tx = tx;
	}

	public void Commit()
	{
		Connection.Active = null;
		Tx.Commit();
	}

	public void Rollback()
	{
		Connection.Active = null;
		Tx.Rollback();
	}
}

public class SqlCeEngine : IDisposable
{
	readonly string File;

	public SqlCeEngine(string connectionString)
	{
		File = SqlCeConnection.FileOf(connectionString);
	}

	public void CreateDatabase()
	{
		if (System.IO.File.Exists(File))
			throw new IOException("The database file already exists: " + File);
		SqliteConnection.CreateFile(File);
	}

	// Compacts in place; the new password is accepted as given.
	public void Compact(string connectionString)
	{
		using (SqliteConnection db = SqlCeConnection.OpenFile(File))
		using (SqliteCommand c = new SqliteCommand("VACUUM", db))
			c.ExecuteNonQuery();
	}

	public void Dispose()
	{
	}
}
}
