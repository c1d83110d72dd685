/*
 * Records and queries audit entries per patient. An Audit instance exposes one Audit-table row
 * through typed properties over the DataRow its base supplies, while the static methods insert,
 * delete, count and page rows directly with SQL. AddAudit picks how it gets the new ID from
 * DataStore.DataProvider: MSSQL and PostgreSQL draw a sequence value first, and VistaDB reads back
 * the generated identity. The filtered count and the paged ID query build the same optional
 * conditions from the same nullable arguments, so a caller can pair a total with pages of matching
 * IDs and pass those IDs to the Audit constructor. Each static method gets its own connection from
 * GetConnection inside a using block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using VistaDB.DDA;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Read-only view of one audit row; the TableName and PrimaryKeyName overrides name the Audit
    /// table and its AuditID key for the base class.
    /// </summary>
    public class Audit : TableRowBase
    {
        public Audit(long id)
            : base(id)
        {
        }

        public long AuditId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long LocationId => (long)DataRow["LocationID"];

        public long OnlineUserId => (long)DataRow["OnlineUserID"];

        public long PatientId => (long)DataRow["PatientID"];

        /// <summary>
        /// The column goes through Convert.ToInt16 rather than a direct cast, so any integral type
        /// the provider returns converts before the enum cast; AddAudit stores the action as Int16.
        /// </summary>
        public AuditAction AuditAction => (AuditAction)Convert.ToInt16(DataRow["AuditActionID"]);

        /// <summary>
        /// The stored value is marked as UTC without being shifted; the MSSQL and VistaDB inserts
        /// write GETUTCDATE().
        /// </summary>
        public DateTime AuditDate => DateTime.SpecifyKind((DateTime)DataRow["AuditDate"], DateTimeKind.Utc);

        public string Timezone => (string)DataRow["Timezone"];

        /// <summary>
        /// This is the only column read through GetColumnData with a fallback argument, because
        /// AddAudit may store NULL here.
        /// </summary>
        public string AdditionalInfo => GetColumnData("AdditionalInfo", string.Empty);

        protected override String TableName => "Audit";

        protected override String PrimaryKeyName => "AuditID";

        /// <summary>
        /// Inserts one audit row dated by the database's current-time function and returns the new
        /// AuditID.
        /// </summary>
        public static long AddAudit(int organizationId, long locationId, long onlineUserId, long patientId,
            AuditAction auditAction, string timezone, string additionalInfo)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            {
                conn.Open();

                DbCommand cmd;
                // -1 is only a starting value: each provider branch either assigns a sequence
                // value here or reads the identity later, and any other provider throws.
                long auditId = -1;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // On MSSQL the key comes from seq_Audit before the insert, so the ID is
                        // known without reading it back; the sequence command is disposed before
                        // cmd is reused.
                        cmd = GetCommand($"SELECT NEXT VALUE FOR seq_Audit", conn);
                        auditId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo)", conn);
                        cmd.Parameters.AddWithValue("@AuditId", auditId);
                        break;
                    case DataProvider.Postgresql:
                        // PostgreSQL takes nextval from the same sequence name and dates the row
                        // with now() instead of GETUTCDATE().
                        cmd = GetCommand($"SELECT nextval('seq_Audit')", conn);
                        auditId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO Audit (AuditID, OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@AuditID, @OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, now(), @Timezone, @AdditionalInfo)", conn);
                        cmd.Parameters.AddWithValue("@AuditId", auditId);
                        break;
                    case DataProvider.VistaDB:
                        // VistaDB inserts without an AuditID, and the trailing SELECT @@IDENTITY
                        // returns the generated key from the same batch.
                        cmd = GetCommand("INSERT INTO Audit (OrganizationID, LocationID, OnlineUserID, PatientID, AuditActionID, AuditDate, Timezone, AdditionalInfo) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @PatientId, @AuditActionId, GETUTCDATE(), @Timezone, @AdditionalInfo); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The shared parameters are added after the switch, so all three insert texts bind
                // the same names.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                // The enum is cast to Int16 to match how AuditAction is read back through
                // Convert.ToInt16.
                cmd.Parameters.AddWithValue("@AuditActionId", (Int16)auditAction);
                cmd.Parameters.AddWithValue("@Timezone", timezone);
                // A null additionalInfo is sent as DBNull.Value so that the column receives SQL
                // NULL.
                cmd.Parameters.AddWithValue("@AdditionalInfo", (object)additionalInfo ?? DBNull.Value);
                // Only the VistaDB batch yields a value to read; the other providers already hold
                // auditId from the sequence.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    auditId = Convert.ToInt64(cmd.ExecuteScalar());
                }

                cmd.Dispose();

                conn.Close();

                return auditId;
            }
        }

        /// <summary>
        /// Removes every audit row for the patient, whatever its organization, location or user,
        /// and reports no row count.
        /// </summary>
        public static void DeleteAuditsForPatient(long patientId)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (DbCommand cmd = GetCommand("DELETE FROM Audit WHERE PatientID = @PatientId", conn))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Counts a patient's audits in an inclusive date range, narrowed by each filter that is
        /// non-null; for example, onlineUserId 7 with the other two null adds only the OnlineUserID
        /// condition and its parameter.
        /// </summary>
        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate,
            long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            // Both bounds are inclusive, so an audit dated exactly at maximumDate is counted.
            string sql = "SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";

            // Each clause appended here has a matching parameter added below under the same null
            // test; changing one without the other leaves a placeholder unbound or a parameter
            // unused.
            if (onlineUserId != null) {
                sql += " AND OnlineUserID = @OnlineUserId";
            }

            if (locationId != null) {
                sql += " AND LocationID = @LocationId";
            }

            if (auditAction != null) {
                sql += " AND AuditActionID = @AuditActionId";
            }

            using (DataStore.LockedConnection conn = GetConnection())
            using (DbCommand cmd = GetCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@MinimumDate", minimumDate);
                cmd.Parameters.AddWithValue("@MaximumDate", maximumDate);

                if (onlineUserId != null) {
                    cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                }

                if (locationId != null) {
                    cmd.Parameters.AddWithValue("@LocationId", locationId);
                }

                if (auditAction != null) {
                    // auditAction.Value is cast to Int16, the same form that AddAudit stores.
                    cmd.Parameters.AddWithValue("@AuditActionId", (Int16)auditAction.Value);
                }

                conn.Open();
                int numAudits = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();

                return numAudits;
            }
        }

        /// <summary>
        /// Unfiltered count over the same inclusive date range; it gives the same result as the
        /// filtered overload called with all three filters null.
        /// </summary>
        public static int GetAuditsByPatientIdCount(long patientId, DateTime minimumDate, DateTime maximumDate)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (DbCommand cmd = GetCommand("SELECT COUNT(*) FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate",
                conn))
            {
                cmd.Parameters.AddWithValue("@PatientId", patientId);
                cmd.Parameters.AddWithValue("@MinimumDate", minimumDate);
                cmd.Parameters.AddWithValue("@MaximumDate", maximumDate);
                conn.Open();
                int numAudits = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();

                return numAudits;
            }
        }

        /// <summary>
        /// Returns one page of audit IDs, newest AuditDate first, using the same filters as the
        /// filtered count so that count can size the pages.
        /// </summary>
        public static IEnumerable<long> GetAuditsByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize, long? onlineUserId, long? locationId, AuditAction? auditAction)
        {
            string sql = "SELECT AuditID FROM Audit WHERE PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate";

            if (onlineUserId != null) {
                sql += " AND OnlineUserID = @OnlineUserId";
            }

            if (locationId != null) {
                sql += " AND LocationID = @LocationId";
            }

            if (auditAction != null) {
                sql += " AND AuditActionID = @AuditActionId";
            }

            // OFFSET/FETCH needs the ORDER BY, and both must come after every WHERE condition, so
            // this is appended last.
            sql += " ORDER BY AuditDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (DataStore.LockedConnection conn = GetConnection())
            using (DbDataAdapter da = GetDataAdapter(sql, conn))
            {
                da.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                da.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                da.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // pageNumber is 1-based: pageNumber 3 with pageSize 20 gives offset 40, so rows 41
                // to 60 are fetched.
                da.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                da.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                if (onlineUserId != null) {
                    da.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                }

                if (locationId != null) {
                    da.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                }

                if (auditAction != null) {
                    da.SelectCommand.Parameters.AddWithValue("@AuditActionId", (Int16)auditAction.Value);
                }

                using (DataSet ds = new DataSet())
                {
                    // Fill runs the query on the adapter's connection, and the results land in the
                    // first table of ds.
                    da.Fill(ds);

                    long[] auditIds = new long[ds.Tables[0].Rows.Count];
                    for (int i = 0; i < auditIds.Length; i++)
                    {
                        // Each AuditID is copied into a plain array, so the returned IDs do not
                        // depend on the DataSet once it is disposed.
                        auditIds[i] = (long)ds.Tables[0].Rows[i]["AuditID"];
                    }

                    return auditIds;
                }
            }
        }

        /// <summary>
        /// Pages a patient's audits like GetAuditsByPatientId but returns the external IDs of the
        /// location, online user and patient beside AuditID; the inner joins drop any audit whose
        /// location, user or patient has no matching External row.
        /// </summary>
        public static IEnumerable<DataRow> GetAuditsByPatientIdWithExternalIds(long patientId, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            string SQL = "SELECT ExternalLocation.ExternalID AS ExternalLocationID, ExternalOnlineUser.ExternalID AS ExternalOnlineUserID, ExternalPatient.ExternalID AS ExternalPatientID, AuditID FROM Audit INNER JOIN ExternalLocation ON Audit.LocationID = ExternalLocation.LocationID INNER JOIN ExternalOnlineUser ON Audit.OnlineUserID = ExternalOnlineUser.OnlineUserID INNER JOIN ExternalPatient ON Audit.PatientID = ExternalPatient.PatientID WHERE Audit.PatientID = @PatientId AND AuditDate >= @MinimumDate AND AuditDate <= @MaximumDate ORDER BY AuditDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (DataStore.LockedConnection conn = GetConnection())
            using (DbDataAdapter da = GetDataAdapter(SQL, conn))
            {
                da.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                da.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                da.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // The offset follows the same 1-based page rule as GetAuditsByPatientId.
                da.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                da.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (DataSet ds = new DataSet())
                {
                    da.Fill(ds);
                    return ds.Tables[0].Rows.Cast<DataRow>();
                }
            }
        }
    }
}
