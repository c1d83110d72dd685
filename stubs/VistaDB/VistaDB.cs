// Stand-in for the VistaDB embedded database engine (VistaDB.Provider), which no package registry serves.
// It holds only the types and members GalneZo.Common calls and hands them on to SQLite (Microsoft.Data.Sqlite):
// the database file (GalneZo.vdb6) is an SQLite file, "CREATE DATABASE '<path>', …" creates it, and each statement
// is translated only as far as GalneZo.Common's VistaDB statements need (VistaDBCommand.Translate). Values come back
// as the .NET types of the declared column types (BIT, INT, BIGINT/INTEGER, SMALLINT, DATETIME, FLOAT), as from VistaDB.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VistaDB.DDA
{
	// GalneZo.Common names this namespace in using lines only.
	internal static class DirectDataAccess
	{
	}
}

namespace VistaDB.Provider
{
	public class VistaDBConnectionStringBuilder : DbConnectionStringBuilder
	{
		public string DataSource
		{
			get { return TryGetValue("Data Source", out var value) ? (string)value : string.Empty; }
			set { this["Data Source"] = value; }
		}
	}

	public class VistaDBConnection : SqliteConnection
	{
		public VistaDBConnection()
		{
			// The database is created CASE SENSITIVE FALSE; SQLite's own LIKE ignores the case of ASCII letters only.
			CreateFunction("like", (string pattern, string value) => pattern == null || value == null ? (bool?)null :
				Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
		}

		public VistaDBConnection(string connectionString) : this()
		{
			ConnectionString = connectionString;
		}

		// "Data Source=<file>;Pooling=true;Open Mode=SingleProcessReadWrite": the file must exist (CREATE DATABASE makes it).
		public override string ConnectionString
		{
			get { return base.ConnectionString; }
			// Only Data Source is kept: keys such as Pooling and Open Mode are dropped and the
			// file is always opened read-write, whereas VistaDB applies them.
			set { base.ConnectionString = string.IsNullOrEmpty(value) ? value : new SqliteConnectionStringBuilder { DataSource = new VistaDBConnectionStringBuilder { ConnectionString = value }.DataSource, Mode = SqliteOpenMode.ReadWrite }.ToString(); }
		}
	}

	public class VistaDBCommand : DbCommand
	{
		private readonly VistaDBParameterCollection _parameters = new VistaDBParameterCollection();

		public VistaDBCommand()
		{
		}

		public VistaDBCommand(string commandText, VistaDBConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		public new VistaDBConnection Connection { get; set; }
		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }

		protected override DbConnection DbConnection
		{
			get { return Connection; }
			set { Connection = (VistaDBConnection)value; }
		}

		protected override DbParameterCollection DbParameterCollection => _parameters;
		/// <summary>
		/// Stored only: ToSqlite does not hand this transaction to the SQLite command, whereas a
		/// VistaDB command runs inside the transaction assigned to it.
		/// </summary>
		protected override DbTransaction DbTransaction { get; set; }

		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			return new SqliteParameter();
		}

		public override int ExecuteNonQuery()
		{
			// Only the quoted path is read; options after it, such as CASE SENSITIVE FALSE, are
			// ignored here (the LIKE function set in the constructor stands in for that one),
			// whereas VistaDB builds the database with them.
			var createDatabase = Regex.Match(CommandText, "^CREATE DATABASE '((?:[^']|'')*)'");
			if (createDatabase.Success)
			{
				using (var file = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = createDatabase.Groups[1].Value.Replace("''", "'"), Pooling = false }.ToString()))
				{
					file.Open();
				}

				return 0;
			}

			using (var command = ToSqlite())
			{
				return command.ExecuteNonQuery();
			}
		}

		public override object ExecuteScalar()
		{
			using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			var command = ToSqlite();
			return new VistaDBDataReader(command, command.ExecuteReader(behavior));
		}

		private SqliteCommand ToSqlite()
		{
			// VistaDB matches parameter names regardless of case, SQLite does not.
			var sql = Regex.Replace(Translate(CommandText), @"@\w+", m => _parameters.Cast<SqliteParameter>()
				.FirstOrDefault(p => string.Equals(p.ParameterName, m.Value, StringComparison.OrdinalIgnoreCase))?.ParameterName ?? m.Value);
			var command = new SqliteCommand(sql, Connection);
			foreach (SqliteParameter parameter in _parameters)
			{
				command.Parameters.Add(parameter);
			}

			return command;
		}

		// The VistaDB (T-SQL) forms GalneZo.Common writes, in SQLite's words.
		private static string Translate(string sql)
		{
			sql = sql.Replace("@@IDENTITY", "last_insert_rowid()")
				.Replace("GETUTCDATE()", "strftime('%Y-%m-%d %H:%M:%f', 'now')")
				.Replace("GETDATE()", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')")
				.Replace("BIGINT IDENTITY(1,1) PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT");
			sql = Regex.Replace(sql, @"\b(YEAR|MONTH|DAY)\(", m => "strftime('%" + (m.Value[0] == 'Y' ? "Y" : m.Value[0] == 'M' ? "m" : "d") + "', ");
			sql = Regex.Replace(sql, @"'%' \+ (@\w+) \+ '%'", "'%' || $1 || '%'");
			sql = Regex.Replace(sql, "= '(true|false)'", m => m.Groups[1].Value == "true" ? "= 1" : "= 0");
			sql = Regex.Replace(sql, @"OFFSET (\S+)\s+ROWS FETCH NEXT (\S+) ROWS ONLY", "LIMIT $2 OFFSET $1");
			var top = Regex.Match(sql, @"^SELECT TOP (\d+) (.*)$", RegexOptions.Singleline);
			return top.Success ? "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value : sql;
		}
	}

	public class VistaDBParameterCollection : SqliteParameterCollection
	{
	}

	public class VistaDBDataReader : DbDataReader
	{
		private readonly SqliteCommand _command;
		private readonly SqliteDataReader _reader;

		internal VistaDBDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			_command = command;
			_reader = reader;
		}

		public override Type GetFieldType(int ordinal)
		{
			switch (_reader.GetDataTypeName(ordinal).ToUpperInvariant())
			{
				case "BIT": return typeof(bool);
				case "INT": return typeof(int);
				case "BIGINT":
				case "INTEGER": return typeof(long);
				case "SMALLINT": return typeof(short);
				case "DATETIME": return typeof(DateTime);
				case "FLOAT": return typeof(double);
				default: return _reader.GetFieldType(ordinal);
			}
		}

		public override object GetValue(int ordinal)
		{
			var value = _reader.GetValue(ordinal);
			return value is DBNull ? value : Convert.ChangeType(value, GetFieldType(ordinal), CultureInfo.InvariantCulture);
		}

		public override int GetValues(object[] values)
		{
			var count = Math.Min(values.Length, FieldCount);
			for (var i = 0; i < count; i++) values[i] = GetValue(i);
			return count;
		}

		public override void Close()
		{
			_reader.Close();
			_command.Dispose();
		}

		public override object this[int ordinal] => GetValue(ordinal);
		public override object this[string name] => GetValue(GetOrdinal(name));
		public override int Depth => _reader.Depth;
		public override int FieldCount => _reader.FieldCount;
		public override bool HasRows => _reader.HasRows;
		public override bool IsClosed => _reader.IsClosed;
		public override int RecordsAffected => _reader.RecordsAffected;
		public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
		public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
		public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
		public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
		public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
		public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
		public override IEnumerator GetEnumerator() => new DbEnumerator(this);
		public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
		public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
		public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
		public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
		public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
		public override string GetName(int ordinal) => _reader.GetName(ordinal);
		public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
		public override string GetString(int ordinal) => _reader.GetString(ordinal);
		public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
		public override bool NextResult() => _reader.NextResult();
		public override bool Read() => _reader.Read();
	}

	public class VistaDBDataAdapter : DbDataAdapter
	{
		public VistaDBDataAdapter(string selectCommandText, VistaDBConnection selectConnection)
		{
			SelectCommand = new VistaDBCommand(selectCommandText, selectConnection);
		}
	}
}
