/*
 * Translates external string ids to internal organization ids, and back, through the
 * ExternalOrganization table. Organization ids are int here, while location and online-user ids
 * are long. The lookups use TOP 1 under MSSQL and VistaDB and LIMIT 1 under PostgreSQL, so each
 * returns at most one value. A miss gives -1 or an empty string. AddExternalOrganization inserts a
 * pair without checking for one that already exists.
 */
using System;

namespace GalneZo.Common.DataAccess
{
    public static class ExternalOrganization
    {
        /// <summary>
        /// Same query as GetInternalId, with the bool separating "found" from the -1 that a miss
        /// produces.
        /// </summary>
        public static bool DoesExternalOrganizationExist(string externalId, out int organizationId)
        {
            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;

                // TOP 1 serves MSSQL and VistaDB, and LIMIT 1 serves PostgreSQL, which does not
                // accept TOP.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 OrganizationID FROM ExternalOrganization WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT OrganizationID FROM ExternalOrganization WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        // An unknown provider throws before anything runs.
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@ExternalId", externalId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // A null result means no mapping, so the out value becomes -1.
                if (result != null)
                {
                    // Convert.ToInt32 throws OverflowException if the stored value does not fit in
                    // an int.
                    organizationId = Convert.ToInt32(result);
                    return true;
                }
                else
                {
                    organizationId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the organization id for an external id, or -1 if there is no mapping.
        /// </summary>
        public static int GetInternalId(string externalId)
        {
            var organizationId = -1;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 OrganizationID FROM ExternalOrganization WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT OrganizationID FROM ExternalOrganization WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@ExternalId", externalId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // With no row, the -1 set at the start is returned.
                if (result != null)
                {
                    organizationId = Convert.ToInt32(result); ;
                }
            }

            return organizationId;
        }

        /// <summary>
        /// Reverse lookup from an organization id to its external id, which is empty when there is
        /// no mapping.
        /// </summary>
        public static string GetExternalId(int organizationId)
        {
            var externalId = string.Empty;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 ExternalID FROM ExternalOrganization WHERE OrganizationID = @OrganizationId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT ExternalID FROM ExternalOrganization WHERE OrganizationID = @OrganizationId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@OrganizationId", organizationId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // A miss keeps the empty string, and a DBNull would also become an empty string
                // through Convert.ToString.
                if (result != null)
                {
                    externalId = Convert.ToString(result); ;
                }
            }

            return externalId;
        }

        /// <summary>
        /// Inserts the pair without checking for an existing mapping. If duplicates are allowed,
        /// the single-row lookups return only one of them.
        /// </summary>
        public static void AddExternalOrganization(string externalId, int organizationId)
        {
            using (var conn = DataStore.GetConnection())
            {
                using (var command = DataStore.GetCommand("INSERT INTO ExternalOrganization (ExternalID, OrganizationID) VALUES (@ExternalId, @OrganizationId)", conn))
                {
                    command.Parameters.AddWithValue("@ExternalId", externalId);
                    command.Parameters.AddWithValue("@OrganizationId", organizationId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
