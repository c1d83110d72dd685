using System;
using System.Data;
using System.Data.Common;


namespace GalneZo.Common.DataAccess
{
	/// <summary>
	/// Represents a location for an organization.
	/// </summary>
	public class Location : TableRowBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Location"/> class with the specified unique identifier.
		/// </summary>
		/// <param name="id">The unique identifier for the location.</param>
		public Location(long id) : base(id)
		{ }


		/// <summary>
		/// Gets the unique identifier for the location.
		/// </summary>
		public long LocationId => Id;

		/// <summary>
		/// Gets the organization unique identifier for the location.
		/// </summary>
		public int OrganizationId => (int)DataRow["OrganizationID"];

		/// <summary>
		/// Gets the alias for the location.
		/// </summary>
		public string Alias => (string)DataRow["Alias"];

		/// <summary>
		/// Gets the name for the location.
		/// </summary>
		public string Name => (string)DataRow["Name"];

		/// <summary>
		/// Gets the time zone ID for this location.
		/// </summary>
		public string Timezone => (string)DataRow["Timezone"];


		/// <summary>
		/// Gets the name of the table where the location's data is stored.
		/// </summary>
		protected override string TableName => "Location";

		/// <summary>
		/// Gets the name of the primary key column for the location. 
		/// </summary>
		protected override string PrimaryKeyName => "LocationID";


		/// <summary>
		/// Determines if a location exists with the specified ID.
		/// </summary>
		/// <param name="locationId">The ID of the location.</param>
		/// <returns><c>True</c> if the location exists; otherwise, <c>false</c>.</returns>
		public static bool DoesLocationExist(long locationId)
		{
			// COUNT always yields exactly one row, so ExecuteScalar returns a value here even when
			// no location matches.
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbCommand cmd = GetCommand("SELECT COUNT(1) FROM Location WHERE LocationID = @LocationId", conn))
				{
					cmd.Parameters.AddWithValue("@LocationId", locationId);

					conn.Open();

					// Convert is used instead of a cast because the count's type depends on the
					// provider; PostgreSQL returns bigint where MSSQL returns int.
					int count = Convert.ToInt32(cmd.ExecuteScalar());

					conn.Close();

					return (count != 0);
				}
			}
		}

		/// <summary>
		/// Adds a location.
		/// </summary>
		/// <param name="locationId">The new unique identifier for the location.</param>
		/// <param name="organizationId">The organization ID.</param>
		/// <param name="alias">The alias for the location.</param>
		/// <param name="name">The name for the location.</param>
		/// <param name="timezone">The time zone ID for this location.</param>
		public static void AddLocation(long locationId, int organizationId, string alias, string name, string timezone)
		{
			// The caller chooses the key here; unlike the other overload, no sequence and no MAX
			// lookup is used.
			using (DataStore.LockedConnection conn = GetConnection())
			{
				using (DbCommand cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn))
				{
					cmd.Parameters.AddWithValue("@LocationId", locationId);
					cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
					cmd.Parameters.AddWithValue("@Alias", alias);
					cmd.Parameters.AddWithValue("@Name", name);
					cmd.Parameters.AddWithValue("@Timezone", timezone);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Adds a location.
		/// </summary>
		/// <param name="organizationId">The organization ID.</param>
		/// <param name="alias">The alias for the location.</param>
		/// <param name="name">The name for the location.</param>
		/// <param name="timezone">The time zone ID for this location.</param>
		/// <returns>The new unique identifier for the location.</returns>
		public static long AddLocation(int organizationId, string alias, string name, string timezone)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				conn.Open();

				DbCommand cmd;
				long locationId;

				// MSSQL and PostgreSQL draw the id from seq_Location. VistaDB derives it from the
				// rows already in the table.
				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
						cmd = GetCommand("SELECT NEXT VALUE FOR seq_Location", conn);
						locationId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn);
						cmd.Parameters.AddWithValue("@LocationId", locationId);
						break;
					case DataProvider.Postgresql:
						cmd = GetCommand("SELECT nextval('seq_Location')", conn);
						locationId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn);
						cmd.Parameters.AddWithValue("@LocationId", locationId);
						break;
					case DataProvider.VistaDB:
						// Next id = highest existing + 1, and an empty table gives 0 + 1 = 1. With
						// ids 1, 2 and 7 present this yields 8, so gaps are never filled.
						cmd = GetCommand("SELECT COALESCE(MAX(LocationID), 0) + 1 FROM Location", conn);
						locationId = Convert.ToInt64(cmd.ExecuteScalar());
						cmd.Dispose();
						// Timezone is written as a quoted identifier only for VistaDB.
						// UpdateLocation uses the same quoting and has to stay in step with this
						// statement.
						cmd = GetCommand("INSERT INTO Location (LocationID, OrganizationID, Alias, Name, \"Timezone\") VALUES (@LocationId, @OrganizationId, @Alias, @Name, @Timezone)", conn);
						cmd.Parameters.AddWithValue("@LocationId", locationId);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				// These are added after the switch, so all three insert statements must use these
				// parameter names.
				cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
				cmd.Parameters.AddWithValue("@Alias", alias);
				cmd.Parameters.AddWithValue("@Name", name);
				cmd.Parameters.AddWithValue("@Timezone", timezone);

				cmd.ExecuteNonQuery();

				cmd.Dispose();

				conn.Close();

				return locationId;
			}
		}

		/// <summary>
		/// Updates a location.
		/// </summary>
		/// <param name="locationId">The location ID.</param>
		/// <param name="organizationId">The organization ID.</param>
		/// <param name="alias">The alias for the location.</param>
		/// <param name="name">The name for the location.</param>
		/// <param name="timezone">The time zone ID for this location.</param>
		public static void UpdateLocation(long locationId, int organizationId, string alias, string name, string timezone)
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				conn.Open();

				DbCommand cmd;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.Postgresql:
						cmd = GetCommand("UPDATE Location SET OrganizationID = @OrganizationId, Alias = @Alias, Name = @Name, Timezone = @Timezone WHERE LocationID = @LocationId", conn);
						break;
					case DataProvider.VistaDB:
						// Quoted Timezone for VistaDB, matching the insert in AddLocation.
						cmd = GetCommand("UPDATE Location SET OrganizationID = @OrganizationId, Alias = @Alias, Name = @Name, \"Timezone\" = @Timezone WHERE LocationID = @LocationId", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@LocationId", locationId);
				cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
				cmd.Parameters.AddWithValue("@Alias", alias);
				cmd.Parameters.AddWithValue("@Name", name);
				cmd.Parameters.AddWithValue("@Timezone", timezone);

				// The affected-row count is ignored, so an unknown LocationID updates nothing and
				// raises no error.
				cmd.ExecuteNonQuery();

				cmd.Dispose();

				conn.Close();
			}
		}

		/// <summary>
		/// Gets the first location that was created.
		/// </summary>
		/// <returns>The unique identifier for the first location that was created, or -1 when there is none.</returns>
		public static long GetFirstLocation()
		{
			using (DataStore.LockedConnection conn = GetConnection())
			{
				// "First" means the lowest LocationID, not an insertion timestamp.
				using (DbCommand cmd = GetCommand("SELECT LocationID FROM Location ORDER BY LocationID OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", conn))
				{
					conn.Open();

					// With no rows ExecuteScalar returns null, which the nullable cast turns into
					// -1. A non-null value has to be Int64 for the cast to succeed.
					long firstLocation = (long?)cmd.ExecuteScalar() ?? -1;

					conn.Close();

					return firstLocation;
				}
			}
		}
	}
}
