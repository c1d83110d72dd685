/*
 * Maps external string ids to internal online-user ids, and back, through the ExternalOnlineUser
 * table. The lookups choose TOP 1 for MSSQL and VistaDB and LIMIT 1 for PostgreSQL, so that only
 * one value returns even if a mapping repeats. Misses return -1 for internal ids and an empty
 * string for external ids. AddExternalOnlineUser inserts a pair with no prior check.
 */
using System;

namespace GalneZo.Common.DataAccess
{
    public static class ExternalOnlineUser
    {
        /// <summary>
        /// Same lookup as GetInternalId, but the bool tells a caller whether a mapping exists apart
        /// from the -1 out value.
        /// </summary>
        public static bool DoesExternalOnlineUserExist(string externalId, out long onlineUserId)
        {
            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;

                // PostgreSQL has no TOP, so it gets the LIMIT 1 form; the other two providers
                // share TOP 1.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 OnlineUserID FROM ExternalOnlineUser WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT OnlineUserID FROM ExternalOnlineUser WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        // An unknown provider throws before the query runs.
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@ExternalId", externalId);

                // The connection is opened only once the command is built and its parameter is
                // bound.
                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // ExecuteScalar returns null when nothing matches, so the out value is -1.
                if (result != null)
                {
                    onlineUserId = Convert.ToInt64(result);
                    return true;
                }
                else
                {
                    onlineUserId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the online-user id mapped to the external id, or -1 when none exists.
        /// </summary>
        public static long GetInternalId(string externalId)
        {
            var onlineUserId = -1L;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 OnlineUserID FROM ExternalOnlineUser WHERE ExternalID = @ExternalId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT OnlineUserID FROM ExternalOnlineUser WHERE ExternalID = @ExternalId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@ExternalId", externalId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // With no row the -1 initial value is returned unchanged.
                if (result != null)
                {
                    onlineUserId = Convert.ToInt64(result); ;
                }
            }

            return onlineUserId;
        }

        /// <summary>
        /// Reverse lookup from an online-user id to its external id. The result is an empty string
        /// on a miss.
        /// </summary>
        public static string GetExternalId(long onlineUserId)
        {
            var externalId = string.Empty;

            using (var conn = DataStore.GetConnection())
            {
                System.Data.Common.DbCommand command;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                        command = DataStore.GetCommand("SELECT TOP 1 ExternalID FROM ExternalOnlineUser WHERE OnlineUserID = @OnlineUserId", conn);
                        break;
                    case DataProvider.Postgresql:
                        command = DataStore.GetCommand("SELECT ExternalID FROM ExternalOnlineUser WHERE OnlineUserID = @OnlineUserId LIMIT 1", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                conn.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                conn.Close();

                // A miss keeps the empty string, and a DBNull value would also become an empty
                // string through Convert.ToString.
                if (result != null)
                {
                    externalId = Convert.ToString(result); ;
                }
            }

            return externalId;
        }

        /// <summary>
        /// Adds the pair without checking for an existing mapping. If duplicates are allowed, the
        /// single-row lookups return only one of them.
        /// </summary>
        public static void AddExternalOnlineUser(string externalId, long onlineUserId)
        {
            using (var conn = DataStore.GetConnection())
            {
                using (var command = DataStore.GetCommand("INSERT INTO ExternalOnlineUser (ExternalID, OnlineUserID) VALUES (@ExternalId, @OnlineUserId)", conn))
                {
                    command.Parameters.AddWithValue("@ExternalId", externalId);
                    command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
