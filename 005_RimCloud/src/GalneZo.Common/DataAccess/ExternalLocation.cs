/*
 * Translates between external string ids and internal location ids through the ExternalLocation
 * table, in both directions. The lookups use TOP 1 for MSSQL and VistaDB, and LIMIT 1 for
 * PostgreSQL, which has no TOP. That way a mapping that occurs more than once still yields one
 * value. Misses return -1 for ids and an empty string for external ids. AddExternalLocation writes
 * a mapping without first checking for one.
 */
using System;

namespace GalneZo.Common.DataAccess
{
    public static class ExternalLocation
    {
        /// <summary>
        /// Same query as GetInternalId, but a miss is reported through the return value instead of
        /// only through -1.
        /// </summary>
        public static bool DoesExternalLocationExist(string externalId, out long locationId)
        {
            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;

                // MSSQL and VistaDB share the TOP 1 form; PostgreSQL needs LIMIT 1 instead.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 LocationID FROM ExternalLocation WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT LocationID FROM ExternalLocation WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        // An unknown provider throws before any query runs.
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@ExternalId", externalId);

                // The connection is opened only after the command is built and bound.
                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // A null scalar means no mapping exists, so the out value becomes -1.
                if (result != null)
                {
                    locationId = Convert.ToInt64(result);
                    return true;
                }
                else
                {
                    locationId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the internal location id for an external id, or -1 when there is no mapping.
        /// </summary>
        public static long GetInternalId(string externalId)
        {
            var locationId = -1L;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 LocationID FROM ExternalLocation WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT LocationID FROM ExternalLocation WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@ExternalId", externalId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // With no matching row the -1 set above is kept.
                if (result != null)
                {
                    locationId = Convert.ToInt64(result); ;
                }
            }

            return locationId;
        }

        /// <summary>
        /// Reverse lookup from an internal location id to its external id. The result is an empty
        /// string when there is no mapping.
        /// </summary>
        public static string GetExternalId(long locationId)
        {
            var externalId = string.Empty;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 ExternalID FROM ExternalLocation WHERE LocationID = @LocationId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT ExternalID FROM ExternalLocation WHERE LocationID = @LocationId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@LocationId", locationId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // A miss leaves the empty string set above. A DBNull value would also become an
                // empty string through Convert.ToString.
                if (result != null)
                {
                    externalId = Convert.ToString(result); ;
                }
            }

            return externalId;
        }

        /// <summary>
        /// Inserts the pair without checking whether the external id is already mapped. If a
        /// duplicate is allowed, the TOP 1 and LIMIT 1 lookups return only one of the mappings.
        /// </summary>
        public static void AddExternalLocation(string externalId, long locationId)
        {
            using (var conn = DataStore.GetConnection())
            {
                using (var command = DataStore.GetCommand("INSERT INTO ExternalLocation (ExternalID, LocationID) VALUES (@ExternalId, @LocationId)", conn))
                {
                    command.Parameters.AddWithValue("@ExternalId", externalId);
                    command.Parameters.AddWithValue("@LocationId", locationId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
