using System;
using System.Data.Common;


namespace GalneZo.Common.DataAccess
{
	/// <summary>
	/// Contains data operations for the ExternalProvider table.
	/// </summary>
	public static class ExternalProvider
	{
		/// <summary>
		/// Determines if an external provider exists with the specified external ID, and retrieves the unique identifier if it exists.
		/// </summary>
		/// <param name="externalId">The external ID of the provider.</param>
		/// <param name="providerId">When the method returns, contains the internal unique identifier for the external ID if it exists; otherwise, -1.</param>
		/// <returns><c>True</c> if an external provider exists for the external ID; otherwise, <c>false</c>.</returns>
		public static bool DoesExternalProviderExist(string externalId, out long providerId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				// Same per-engine split as the patient lookups: TOP 1 for MSSQL and VistaDB, LIMIT
				// 1 for Postgresql. Any other provider throws before the connection opens.
				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						// There is no ORDER BY, so if several rows share the external ID, which
						// ProviderID comes back is not defined.
						cmd = DataStore.GetCommand("SELECT TOP 1 ProviderID FROM ExternalProvider WHERE ExternalID = @ExternalId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT ProviderID FROM ExternalProvider WHERE ExternalID = @ExternalId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@ExternalId", externalId);

				conn.Open();

				object tempProviderId = cmd.ExecuteScalar();

				cmd.Dispose();

				conn.Close();

				// A null result means no row matched. In that case providerId is set to -1 and
				// false is returned.
				if (tempProviderId != null)
				{
					providerId = Convert.ToInt64(tempProviderId);
					return true;
				}

				providerId = -1;
				return false;
			}
		}

		/// <summary>
		/// Gets the internal ID for an external provider based on the external ID.
		/// </summary>
		/// <param name="externalId">The external ID of the provider.</param>
		/// <returns>The internal unique identifier for the specified external ID, or -1 if there is no external provider with this external ID.</returns>
		public static long GetInternalId(string externalId)
		{
			// Kept as the not-found result when the query returns no row.
			long providerId = -1;

			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						cmd = DataStore.GetCommand("SELECT TOP 1 ProviderID FROM ExternalProvider WHERE ExternalID = @ExternalId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT ProviderID FROM ExternalProvider WHERE ExternalID = @ExternalId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@ExternalId", externalId);

				conn.Open();

				object tempProviderId = cmd.ExecuteScalar();

				cmd.Dispose();

				conn.Close();

				if (tempProviderId != null)
				{
					providerId = Convert.ToInt64(tempProviderId);
				}
			}

			return providerId;
		}

		/// <summary>
		/// Gets the external ID for an external provider based on the internal ID.
		/// </summary>
		/// <param name="providerId">The internal unique identifier for the provider.</param>
		/// <returns>The external ID of the provider, or an empty string if there is no external provider with the internal ID.</returns>
		public static string GetExternalId(long providerId)
		{
			// Returned as is when no row exists for the provider ID.
			string externalId = string.Empty;

			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						// If a provider has several mapping rows, which ExternalID is read is not
						// defined.
						cmd = DataStore.GetCommand("SELECT TOP 1 ExternalID FROM ExternalProvider WHERE ProviderID = @ProviderId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT ExternalID FROM ExternalProvider WHERE ProviderID = @ProviderId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@ProviderId", providerId);

				conn.Open();

				object tempExternalId = cmd.ExecuteScalar();

				cmd.Dispose();

				conn.Close();

				if (tempExternalId != null)
				{
					externalId = Convert.ToString(tempExternalId);
				}
			}

			return externalId;
		}

		/// <summary>
		/// Adds an external provider.
		/// </summary>
		/// <param name="externalId">The external ID of the provider.</param>
		/// <param name="providerId">The internal unique identifier for the provider.</param>
		public static void AddExternalProvider(string externalId, long providerId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				// No lookup is made before inserting, so a duplicate external ID or provider ID is
				// accepted or refused by the database alone.
				using (DbCommand cmd = DataStore.GetCommand("INSERT INTO ExternalProvider (ExternalID, ProviderID) VALUES (@ExternalId, @ProviderId)", conn))
				{
					cmd.Parameters.AddWithValue("@ExternalId", externalId);
					cmd.Parameters.AddWithValue("@ProviderId", providerId);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}
	}
}
