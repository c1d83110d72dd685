/*
 * Holds one shared connection string and a chosen provider (SQL Server, PostgreSQL or VistaDB),
 * and builds matching connections, commands and data adapters from them. SetConnectionString has
 * to run first, because every other member reads that static state. LockedConnection wraps the
 * provider's connection and, for VistaDB, holds a process-wide lock from construction until
 * Dispose. RunSqlScript splits a script file into batches and runs them on one connection. The
 * shard lookup and DataRow helpers build on the same pieces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using Npgsql;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
	public static class DataStore
	{
		#region Constants

		public const int DatabaseRevision = 25;

		#endregion

		#region Variables

		/// <summary>
		/// Null until SetConnectionString runs; both GetConnection and GetVistaDbDatabasePath read
		/// it.
		/// </summary>
		private static string _connectionString;

		#endregion

		#region Properties

		public static DataProvider DataProvider { get; private set; }

		#endregion

		#region Methods - Public

		public static void SetConnectionString(string connectionString, DataProvider dataProvider)
		{
			_connectionString = connectionString;
			DataProvider = dataProvider;
		}

		public static string GetVistaDbDatabasePath()
		{
			var connectionStringBuilder = new VistaDBConnectionStringBuilder
			{
				ConnectionString = _connectionString
			};
			var path = connectionStringBuilder.DataSource;
			// The placeholder is swapped for the AppDomain's DataDirectory plus a separator, e.g.
			// "|DataDirectory|app.vdb6" with DataDirectory "D:\db" becomes "D:\db\app.vdb6".
			if (path.Contains("|DataDirectory|"))
			{
				path = path.Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory") + Path.DirectorySeparatorChar.ToString());
			}

			return path;
		}

		public static void CreateVistaDbDatabase(string databasePath)
		{
			using (var connection = new VistaDBConnection())
			using (var command = new VistaDBCommand())
			{
				command.Connection = connection;
				// Single quotes in the path are doubled so it stays inside the SQL string literal.
				// The connection is created without a connection string.
				command.CommandText = "CREATE DATABASE '" + databasePath?.Replace("'", "''") + "', PAGE SIZE 4, LCID 1033, CASE SENSITIVE FALSE;";
				command.ExecuteNonQuery();
			}
		}

		public static string[] RunSqlScript(string scriptPath)
		{
			var errors = new List<string>();

			using (var connection = GetConnection())
			{
				connection.Open();
				var lines = File.ReadAllLines(scriptPath);
				// If any line starts with "GO", batches end at GO lines; otherwise a batch ends at
				// a line that starts or ends with ";".
				var terminator = lines.Any(l => l.StartsWith("GO")) ? "GO" : ";";
				var batch = string.Empty;
				var foundVistaDbLine = false;
				for (int i = 0; i < lines.Length; i++)
				{
					var line = lines[i];
					if (line.StartsWith("/* VistaDB: ") && DataProvider == DataProvider.VistaDB)
					{
						foundVistaDbLine = true;
						line = line.Replace("/* VistaDB: ", string.Empty);
						line = line.Replace(" */", string.Empty);
					}

					var include = !string.IsNullOrWhiteSpace(line);
					if (include && line.StartsWith("GO"))
					{
						include = false;
					}

					if (include)
					{
						if (line.StartsWith("/*") || line.StartsWith(" *"))
						{
							include = false;
						}
					}

					// Under VistaDB the whole line is dropped if it mentions Created or
					// LastModified anywhere, not just in a column name.
					if (include && DataProvider == DataProvider.VistaDB)
					{
						if (line.Contains("Created") || line.Contains("LastModified"))
						{
							include = false;
						}
					}

					if (include)
					{
						batch = string.IsNullOrEmpty(batch) ? line : batch + Environment.NewLine + line;
					}

					// Keeps gathering lines until a terminator is seen or the last line is
					// reached. A GO line is left out of the batch text but still triggers the
					// flush of what came before it.
					if (!line.StartsWith(terminator) && !line.EndsWith(terminator) && i != lines.Length - 1)
					{
						continue;
					}

					// Under VistaDB, batches using EXEC, DECLARE, triggers or index changes are
					// discarded unless they came from an unwrapped VistaDB line.
					if (DataProvider == DataProvider.VistaDB && !foundVistaDbLine && (batch.Contains("EXEC") ||
						batch.Contains("DECLARE") || batch.Contains("CREATE TRIGGER") ||
						batch.Contains("CREATE INDEX") || batch.Contains("DROP INDEX")))
					{
						batch = string.Empty;
						foundVistaDbLine = false;
						continue;
					}

					try
					{
						using (var command = GetCommand(batch, connection))
						{
							command.ExecuteNonQuery();
						}
					}
					catch (Exception ex)
					{
						// A failing batch is recorded and the loop moves on, so one bad statement
						// does not stop the rest of the script.
						errors.Add("Error: " + ex.Message + " Batch: " + batch);
					}

					// Both the batch text and the flag are reset after each executed batch, so
					// nothing leaks into the next one.
					batch = string.Empty;
					foundVistaDbLine = false;
				}

				connection.Close();
			}

			return errors.ToArray();
		}

		#endregion

		#region Methods - Connection Related

		public class LockedConnection : IDisposable
		{
			/// <summary>
			/// Static, so it is shared by every instance; only the VistaDB path uses it.
			/// </summary>
			private static readonly object Locker = new object();

			public SqlConnection SqlConnection { get; }
			public NpgsqlConnection NpgsqlConnection { get; }
			public VistaDBConnection VistaDbConnection { get; }

			public LockedConnection(string connectionString)
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection = new SqlConnection(connectionString);
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection = new NpgsqlConnection(connectionString);
						break;
					case DataProvider.VistaDB:
						// The lock is taken here and released in Dispose. Another thread creating
						// a VistaDB connection waits until this one is disposed by the thread that
						// took it.
						Monitor.Enter(Locker);
						VistaDbConnection = new VistaDBConnection(connectionString);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Open()
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection.Open();
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection.Open();
						break;
					case DataProvider.VistaDB:
						VistaDbConnection.Open();
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Close()
			{
				switch (DataProvider)
				{
					case DataProvider.MSSQL:
						SqlConnection.Close();
						break;
					case DataProvider.Postgresql:
						NpgsqlConnection.Close();
						break;
					case DataProvider.VistaDB:
						VistaDbConnection.Close();
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			public void Dispose()
			{
				SqlConnection?.Dispose();
				NpgsqlConnection?.Dispose();
				VistaDbConnection?.Dispose();
				// IsEntered makes Exit run only on the thread holding the lock, so disposing twice
				// does not throw on the second call.
				if (DataProvider == DataProvider.VistaDB && Monitor.IsEntered(Locker))
				{
					Monitor.Exit(Locker);
				}
			}
		}

		public static LockedConnection GetConnection()
		{
			return new LockedConnection(_connectionString);
		}

		/// <summary>
		/// Picks the inner connection matching the current provider. The LockedConnection must have
		/// been built while the same provider was set, or the chosen inner connection is null.
		/// </summary>
		public static DbCommand GetCommand(string cmdText, LockedConnection connection)
		{
			switch (DataProvider)
			{
				case DataProvider.MSSQL:
					return new SqlCommand(cmdText, connection.SqlConnection);
				case DataProvider.Postgresql:
					return new NpgsqlCommand(cmdText, connection.NpgsqlConnection);
				case DataProvider.VistaDB:
					return new VistaDBCommand(cmdText, connection.VistaDbConnection);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public static DbDataAdapter GetDataAdapter(string selectCommandText, LockedConnection selectConnection)
		{
			switch (DataProvider)
			{
				case DataProvider.MSSQL:
					return new SqlDataAdapter(selectCommandText, selectConnection.SqlConnection);
				case DataProvider.Postgresql:
					return new NpgsqlDataAdapter(selectCommandText, selectConnection.NpgsqlConnection);
				case DataProvider.VistaDB:
					return new VistaDBDataAdapter(selectCommandText, selectConnection.VistaDbConnection);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		#endregion

		#region Methods - Shard Related

		public static string GetShardConfigurationValue(string configurationName)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT ConfigurationValue FROM ShardConfiguration WHERE ConfigurationName = @ConfigurationName", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@ConfigurationName", configurationName);

				using (var dataSet = new DataSet())
				{
					// Fill opens and closes a closed connection by itself, so no explicit Open is
					// needed here.
					adapter.Fill(dataSet);

					// Returns the first matching row's value. With no match Rows[0] throws, and a
					// NULL value fails the string cast.
					return (string)dataSet.Tables[0].Rows[0]["ConfigurationValue"];
				}
			}
		}

		#endregion

		#region Methods - Misc

		public static void ClearConnectionPools()
		{
			// Only VistaDB pools are cleared; SQL Server and PostgreSQL pools are left untouched.
			VistaDBConnection.ClearAllPools();
		}

		public static T GetColumnData<T>(DataRow dataRow, string columnName)
		{
			// A plain cast, so a DBNull cell throws InvalidCastException; the overload below
			// handles nulls.
			return (T)dataRow[columnName];
		}

		public static T GetColumnData<T>(DataRow dataRow, string columnName, T valueIfDbNull)
		{
			// E.g. GetColumnData(row, "Count", 0) returns 0 for a NULL cell instead of throwing on
			// the cast.
			if (dataRow[columnName] == DBNull.Value)
			{
				return valueIfDbNull;
			}
			else
			{
				return (T)dataRow[columnName];
			}
		}

		#endregion
	}
}
