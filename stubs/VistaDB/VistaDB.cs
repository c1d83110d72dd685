// Stand-in for the VistaDB embedded database engine (VistaDB.Provider), which no package registry serves.
// It holds only the types and members GalneZo.Common calls. This first form compiles the data library;
// it opens no database file yet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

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

	public class VistaDBConnection : DbConnection
	{
		private ConnectionState _state = ConnectionState.Closed;

		public VistaDBConnection()
		{
		}

		public VistaDBConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public static void ClearAllPools()
		{
		}

		public override string ConnectionString { get; set; }
		public override string Database => string.Empty;
		public override string DataSource => new VistaDBConnectionStringBuilder { ConnectionString = ConnectionString }.DataSource;
		public override string ServerVersion => string.Empty;
		public override ConnectionState State => _state;

		public override void Open()
		{
			throw new NotSupportedException("The VistaDB stand-in opens no database.");
		}

		public override void Close()
		{
			_state = ConnectionState.Closed;
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			throw new NotSupportedException();
		}

		protected override DbCommand CreateDbCommand()
		{
			return new VistaDBCommand(null, this);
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
		protected override DbTransaction DbTransaction { get; set; }

		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		protected override DbParameter CreateDbParameter()
		{
			throw new NotSupportedException("The VistaDB stand-in runs no command.");
		}

		public override int ExecuteNonQuery()
		{
			throw new NotSupportedException("The VistaDB stand-in runs no command.");
		}

		public override object ExecuteScalar()
		{
			throw new NotSupportedException("The VistaDB stand-in runs no command.");
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			throw new NotSupportedException("The VistaDB stand-in runs no command.");
		}
	}

	public class VistaDBParameterCollection : DbParameterCollection
	{
		private readonly List<DbParameter> _items = new List<DbParameter>();

		public DbParameter AddWithValue(string parameterName, object value)
		{
			throw new NotSupportedException("The VistaDB stand-in takes no parameter.");
		}

		public override int Count => _items.Count;
		public override object SyncRoot => _items;
		public override int Add(object value) { _items.Add((DbParameter)value); return _items.Count - 1; }
		public override void AddRange(Array values) { foreach (var value in values) Add(value); }
		public override void Clear() => _items.Clear();
		public override bool Contains(object value) => _items.Contains((DbParameter)value);
		public override bool Contains(string value) => IndexOf(value) >= 0;
		public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
		public override IEnumerator GetEnumerator() => _items.GetEnumerator();
		public override int IndexOf(object value) => _items.IndexOf((DbParameter)value);
		public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);
		public override void Insert(int index, object value) => _items.Insert(index, (DbParameter)value);
		public override void Remove(object value) => _items.Remove((DbParameter)value);
		public override void RemoveAt(int index) => _items.RemoveAt(index);
		public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
		protected override DbParameter GetParameter(int index) => _items[index];
		protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
		protected override void SetParameter(int index, DbParameter value) => _items[index] = value;
		protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = value;
	}

	public class VistaDBDataAdapter : DbDataAdapter
	{
		public VistaDBDataAdapter(string selectCommandText, VistaDBConnection selectConnection)
		{
			SelectCommand = new VistaDBCommand(selectCommandText, selectConnection);
		}
	}
}
