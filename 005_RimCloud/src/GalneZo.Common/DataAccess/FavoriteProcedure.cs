using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;


namespace GalneZo.Common.DataAccess
{
	/// <summary>
	/// Represents a favorite procedure.
	/// </summary>
	public class FavoriteProcedure : TableRowBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FavoriteProcedure"/> class with the specified unique identifier.
		/// </summary>
		/// <param name="id">The unique identifier for the favorite procedure.</param>
		public FavoriteProcedure(long id) : base(id)
		{ }


		/// <summary>
		/// Gets the unique identifier for the favorite procedure.
		/// </summary>
		public long FavoriteProcedureId => Id;

		/// <summary>
		/// Gets the unique identifier for the organization associated with the favorite procedure.
		/// </summary>
		public int OrganizationId => (int)DataRow["OrganizationID"];

		/// <summary>
		/// Gets the unique identifier for the location associated with the favorite procedure.
		/// </summary>
		public long LocationId => (long)DataRow["LocationID"];

		/// <summary>
		/// Gets the name of the favorite procedure.
		/// </summary>
		public string Name => (string) DataRow["Name"];

		/// <summary>
		/// Gets the encoded value of the favorite procedure.
		/// </summary>
		public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);

		/// <summary>
		/// Gets the unique identifier of the associated custom template if this favorite procedure represents a custom template.
		/// </summary>
		public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID");


		/// <summary>
		/// Gets the name of the table where favorite procedures are stored.
		/// </summary>
		protected override string TableName => "FavoriteProcedure";

		/// <summary>
		/// Gets the name of the primary key column for the favorite procedure.
		/// </summary>
		protected override string PrimaryKeyName => "FavoriteProcedureID";


		/// <summary>
		/// Adds a favorite procedure.
		/// </summary>
		/// <param name="organizationId">The unique identifier for the organization associated with the favorite procedure.</param>
		/// <param name="locationId">The unique identifier for the location associated with the favorite procedure.</param>
		/// <param name="name">The name to use for the favorite procedure.</param>
		/// <param name="procedureCode">The encoded value of the favorite procedure.</param>
		/// <param name="customTemplateId">The unique identifier of the associated custom template if this favorite procedure represents a custom template.</param>
		/// <returns>The unique identifier for the new favorite procedure.</returns>
		public static long AddFavoriteProcedure(int organizationId, long locationId, string name, string procedureCode, long? customTemplateId)
		{
			// The connection stays open for the whole method, so the id is drawn and the row is
			// inserted on the same connection.
			using (DataStore.LockedConnection conn = GetConnection())
			{
				conn.Open();

				DbCommand cmd;
				// Placeholder only: the MSSQL and PostgreSQL branches set this from the sequence,
				// and the VistaDB path replaces it with the value returned by the insert batch.
				long favoriteProcedureId = -1;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
						// The id is drawn from the sequence before the insert and then supplied
						// explicitly, so the caller gets it back without reading the row again.
						cmd = GetCommand("SELECT NEXT VALUE FOR seq_FavoriteProcedure", conn);
						favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO FavoriteProcedure (FavoriteProcedureID, OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@FavoriteProcedureId, @OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId)", conn);
						cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);
						break;
					case DataProvider.Postgresql:
						// Same as the MSSQL branch, using PostgreSQL's nextval on the same
						// sequence name.
						cmd = GetCommand("SELECT nextval('seq_FavoriteProcedure')", conn);
						favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO FavoriteProcedure (FavoriteProcedureID, OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@FavoriteProcedureId, @OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId)", conn);
						cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);
						break;
					case DataProvider.VistaDB:
						// On VistaDB the key column is omitted and the trailing SELECT @@IDENTITY
						// returns the generated key in the same batch. That is why this command is
						// later run with ExecuteScalar rather than ExecuteNonQuery.
						cmd = GetCommand("INSERT INTO FavoriteProcedure (OrganizationID, LocationID, Name, ProcedureCode, CustomTemplateID) VALUES (@OrganizationId, @LocationId, @Name, @ProcedureCode, @CustomTemplateId); SELECT @@IDENTITY;", conn);
						break;
					default:
						// Any other provider throws before any sequence value is drawn or any row
						// is written.
						throw new ArgumentOutOfRangeException();
				}

				// These parameters are shared by all three statements, so each statement has to
				// keep the same parameter names.
				cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
				cmd.Parameters.AddWithValue("@LocationId", locationId);
				cmd.Parameters.AddWithValue("@Name", name);
				// A null code or template id is stored as database NULL. ProcedureCode reads such
				// a row back with string.Empty as its default, and CustomTemplateId reads it back
				// as null.
				cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
				cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId ?? (object)DBNull.Value);

				// This branch has to match the switch above: only the VistaDB command yields the
				// new id; the others already hold it.
				if (DataStore.DataProvider != DataProvider.VistaDB)
				{
					cmd.ExecuteNonQuery();
				}
				else
				{
					favoriteProcedureId = Convert.ToInt64(cmd.ExecuteScalar());
				}

				cmd.Dispose();

				conn.Close();

				return favoriteProcedureId;
			}
		}

		/// <summary>
		/// Deletes a favorite procedure.
		/// </summary>
		/// <param name="favoriteProcedureId">The unique identifier of the favorite procedure.</param>
		public static void DeleteFavoriteProcedure(long favoriteProcedureId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// The affected-row count is not checked, so deleting an id that does not exist
				// does nothing and raises no error.
				using (DbCommand cmd = GetCommand("DELETE FROM FavoriteProcedure WHERE FavoriteProcedureID = @FavoriteProcedureId", conn))
				{
					cmd.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Gets all of the favorite procedure unique identifiers for the specified location.
		/// </summary>
		/// <param name="locationId">The unique identifier of the location.</param>
		/// <returns>A collection of favorite procedure unique identifiers for the location.</returns>
		public static long[] GetFavoriteProceduresByLocationId(long locationId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbDataAdapter adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE LocationID = @LocationId", conn))
				{
					adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);

					using (DataSet data = new DataSet())
					{
						adapter.Fill(data);

						// No match gives an empty array, never null. With no ORDER BY, the ids
						// come back in whatever order the database returns them.
						long[] favoriteProcedureIds = new long[data.Tables[0].Rows.Count];

						for (int i = 0; i < favoriteProcedureIds.Length; ++i)
						{
							// Unboxing with a cast requires the column to arrive as Int64; any
							// other numeric type throws InvalidCastException.
							favoriteProcedureIds[i] = (long)data.Tables[0].Rows[i]["FavoriteProcedureID"];
						}

						return favoriteProcedureIds;
					}
				}
			}
		}

		/// <summary>
		/// Gets all of the favorite procedure unique identifiers for the specified organization.
		/// </summary>
		/// <param name="organizationId">The unique identifier of the organization.</param>
		/// <returns>A collection of favorite procedure unique identifiers for the organization.</returns>
		public static IEnumerable<long> GetFavoriteProceduresByOrganizationId(int organizationId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbDataAdapter adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE OrganizationID = @OrganizationId", conn))
				{
					adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

					using (DataSet data = new DataSet())
					{
						adapter.Fill(data);

						// The ids are copied into an array before the connection is released, so a
						// caller can enumerate the result after this method returns.
						long[] favoriteProcedureIds = new long[data.Tables[0].Rows.Count];

						for (int i = 0; i < favoriteProcedureIds.Length; ++i)
						{
							favoriteProcedureIds[i] = (long)data.Tables[0].Rows[i]["FavoriteProcedureID"];
						}

						return favoriteProcedureIds;
					}
				}
			}
		}

		/// <summary>
		/// Gets all of the favorite procedure unique identifiers associated with the specified custom template.
		/// </summary>
		/// <param name="customTemplateId">The unique identifier of the custom template.</param>
		/// <returns>A collection of favorite procedure unique identifiers for the custom template.</returns>
		public static long[] GetFavoriteProceduresByCustomTemplateId(long customTemplateId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// Equality never matches NULL, so favorites with no custom template are never
				// returned here.
				using (DbDataAdapter adapter = GetDataAdapter("SELECT FavoriteProcedureID FROM FavoriteProcedure WHERE CustomTemplateID = @CustomTemplateId", conn))
				{
					adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);

					using (DataSet data = new DataSet())
					{
						adapter.Fill(data);

						long[] favoriteProcedureIds = new long[data.Tables[0].Rows.Count];

						for (int i = 0; i < favoriteProcedureIds.Length; ++i)
						{
							favoriteProcedureIds[i] = (long)data.Tables[0].Rows[i]["FavoriteProcedureID"];
						}

						return favoriteProcedureIds;
					}
				}
			}
		}

		/// <summary>
		/// Gets the unique identifier for the organization associated with the specified favorite procedure.
		/// </summary>
		/// <param name="favoriteProcedureId">The unique identifier of the favorite procedure.</param>
		/// <returns>The unique identifier for the organization associated with the specified favorite procedure.</returns>
		public static int GetOrganizationIdForFavoriteProcedure(long favoriteProcedureId)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbDataAdapter adapter = GetDataAdapter("SELECT OrganizationID FROM FavoriteProcedure WHERE FavoriteProcedureID = @FavoriteProcedureId", conn))
				{
					adapter.SelectCommand.Parameters.AddWithValue("@FavoriteProcedureId", favoriteProcedureId);

					using (DataSet data = new DataSet())
					{
						adapter.Fill(data);

						// An id with no row leaves the table empty, and Rows[0] then throws
						// instead of returning a sentinel. The cast also requires the column to
						// arrive as Int32.
						return (int)data.Tables[0].Rows[0]["OrganizationID"];
					}
				}
			}
		}

		/// <summary>
		/// Gets the legacy code value (from the "Code" column).
		/// </summary>
		public string GetLegacyCodeValue()
		{
			// This reads the "Code" column, which is separate from ProcedureCode; a NULL comes
			// back as string.Empty.
			return GetColumnData<string>("Code", string.Empty);
		}
	}
}
