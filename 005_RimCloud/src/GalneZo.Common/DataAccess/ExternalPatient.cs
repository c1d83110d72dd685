using System;
using System.Data.Common;


namespace GalneZo.Common.DataAccess
{
	/// <summary>
	/// Contains data operations for the ExternalPatient table.
	/// </summary>
	public static class ExternalPatient
	{
		/// <summary>
		/// Determines if an external patient exists with the specified external ID, and retrieves the unique identifier if it exists.
		/// </summary>
		/// <param name="externalId">The external ID of the patient.</param>
		/// <param name="patientId">When the method returns, contains the internal unique identifier for the external ID if it exists; otherwise, -1.</param>
		/// <returns><c>True</c> if an external patient exists for the external ID; otherwise, <c>false</c>.</returns>
		public static bool DoesExternalPatientExist(string externalId, out long patientId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				// The row-limit syntax differs per engine: MSSQL and VistaDB take TOP 1,
				// Postgresql takes LIMIT 1. Any other provider throws here, before the connection
				// is opened, and the using block still disposes the connection.
				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						// There is no ORDER BY, so if several rows share the external ID, which
						// PatientID comes back is not defined.
						cmd = DataStore.GetCommand("SELECT TOP 1 PatientID FROM ExternalPatient WHERE ExternalID = @ExternalId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT PatientID FROM ExternalPatient WHERE ExternalID = @ExternalId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@ExternalId", externalId);

				conn.Open();

				object tempPatientId = cmd.ExecuteScalar();

				cmd.Dispose();

				conn.Close();

				// ExecuteScalar gives null only when no row matches. In that case the out value is
				// set to -1 and false is returned.
				if (tempPatientId != null)
				{
					patientId = Convert.ToInt64(tempPatientId);
					return true;
				}

				patientId = -1;
				return false;
			}
		}

		/// <summary>
		/// Gets the internal ID for an external patient based on the external ID.
		/// </summary>
		/// <param name="externalId">The external ID of the patient.</param>
		/// <returns>The internal unique identifier for the specified external ID, or -1 if there is no external patient with this external ID.</returns>
		public static long GetInternalId(string externalId)
		{
			// Stays -1 when no row matches, the same not-found value DoesExternalPatientExist
			// reports.
			long patientId = -1;

			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						cmd = DataStore.GetCommand("SELECT TOP 1 PatientID FROM ExternalPatient WHERE ExternalID = @ExternalId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT PatientID FROM ExternalPatient WHERE ExternalID = @ExternalId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@ExternalId", externalId);

				conn.Open();

				object tempPatientId = cmd.ExecuteScalar();

				cmd.Dispose();

				conn.Close();

				if (tempPatientId != null)
				{
					patientId = Convert.ToInt64(tempPatientId);
				}
			}

			return patientId;
		}

		/// <summary>
		/// Gets the external ID for an external patient based on the internal ID.
		/// </summary>
		/// <param name="patientId">The internal unique identifier for the patient.</param>
		/// <returns>The external ID of the patient, or an empty string if there is no external patient with the internal ID.</returns>
		public static string GetExternalId(long patientId)
		{
			// Returned unchanged when no row matches the patient ID.
			string externalId = string.Empty;

			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				DbCommand cmd;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
					case DataProvider.VistaDB:
						// If a patient has several mapping rows, which ExternalID is read is not
						// defined.
						cmd = DataStore.GetCommand("SELECT TOP 1 ExternalID FROM ExternalPatient WHERE PatientID = @PatientId", conn);
						break;
					case DataProvider.Postgresql:
						cmd = DataStore.GetCommand("SELECT ExternalID FROM ExternalPatient WHERE PatientID = @PatientId LIMIT 1", conn);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				cmd.Parameters.AddWithValue("@PatientId", patientId);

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
		/// Adds an external patient.
		/// </summary>
		/// <param name="externalId">The external ID of the patient.</param>
		/// <param name="patientId">The internal unique identifier for the patient.</param>
		public static void AddExternalPatient(string externalId, long patientId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				// No lookup is made before inserting. Whether a duplicate ExternalID or PatientID
				// is refused depends on the database alone.
				using (DbCommand cmd = DataStore.GetCommand("INSERT INTO ExternalPatient (ExternalID, PatientID) VALUES (@ExternalId, @PatientId)", conn))
				{
					cmd.Parameters.AddWithValue("@ExternalId", externalId);
					cmd.Parameters.AddWithValue("@PatientId", patientId);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Deletes an external patient.
		/// </summary>
		/// <param name="patientId">The internal unique identifier for the patient.</param>
		public static void DeleteExternalPatient(long patientId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				// Removes every mapping row for the patient. A patient with no rows is not an
				// error.
				using (DbCommand cmd = DataStore.GetCommand("DELETE FROM ExternalPatient WHERE PatientID = @PatientId", conn))
				{
					cmd.Parameters.AddWithValue("@PatientId", patientId);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}

		/// <summary>
		/// Updates an external patient by setting a new external ID based on the specified internal ID.
		/// </summary>
		/// <param name="externalId">The external ID of the patient.  This will be set as the new external ID.</param>
		/// <param name="patientId">The internal unique identifier for the patient.</param>
		public static void UpdateExternalPatient(string externalId, long patientId)
		{
			using (DataStore.LockedConnection conn = DataStore.GetConnection())
			{
				// Every row for the patient gets the new external ID. The affected-row count is
				// ignored, so an unknown patient ID changes nothing and raises nothing.
				using (DbCommand cmd = DataStore.GetCommand("UPDATE ExternalPatient SET ExternalID = @ExternalId WHERE PatientID = @PatientId", conn))
				{
					cmd.Parameters.AddWithValue("@PatientId", patientId);
					cmd.Parameters.AddWithValue("@ExternalId", externalId);

					conn.Open();

					cmd.ExecuteNonQuery();

					conn.Close();
				}
			}
		}
	}
}
