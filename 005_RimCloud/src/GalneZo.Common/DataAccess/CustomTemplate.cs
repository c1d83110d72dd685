/*
 * Reads and writes rows of the CustomTemplate table. Each instance is built from an id passed to
 * TableRowBase, which is also given this type's table and key names, and reads its columns from
 * DataRow as typed properties. Static methods open their own connection on each call to insert,
 * update, list, count, hide, delete and look up the organization of rows. Inserts branch on
 * DataStore.DataProvider: on MSSQL and Postgresql the new id comes from a sequence, and on VistaDB
 * it comes from an identity column. List methods return only ids, so callers build instances from
 * those ids to read whole rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Most column reads cast DataRow values directly, so a DBNull in OrganizationID, LocationID,
    /// Name, ProcedureOptions, Template or IsHidden throws InvalidCastException. Only OnlineUserID
    /// and ProcedureCode go through GetColumnData with a default.
    /// </summary>
    public class CustomTemplate : TableRowBase
    {
        public CustomTemplate(long id) : base(id) { }

        /// <summary>
        /// Same value as the id given to the constructor, exposed under the table's own key name.
        /// </summary>
        public long CustomTemplateId => Id;

        /// <summary>
        /// This is an unboxing cast, so the column must come back as exactly int, and LocationID
        /// below as exactly long. A different integer width from the provider would throw.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long LocationId => (long)DataRow["LocationID"];

        public long? OnlineUserId => GetColumnData<long?>("OnlineUserID", null);

        /// <summary>
        /// Read with Convert.ToInt16 rather than a cast, so the value converts whatever integer
        /// type the provider returns. AddCustomTemplate and UpdateCustomTemplate store it as
        /// (short)examCategory, so the enum value round-trips.
        /// </summary>
        public ExamCategory ExamCategory => (ExamCategory)Convert.ToInt16(DataRow["ExamCategoryID"]);

        public string Name => (string)DataRow["Name"];

        /// <summary>
        /// Add and Update store a null procedure code as DBNull, and such a row reads back here as
        /// string.Empty, the default given to GetColumnData. So null goes in and an empty string
        /// comes out.
        /// </summary>
        public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);

        public string ProcedureOptions => (string)DataRow["ProcedureOptions"];

        public string Template => (string)DataRow["Template"];

        public bool IsHidden => (bool)DataRow["IsHidden"];

        /// <summary>
        /// Names consumed by TableRowBase to locate this type's table and key column.
        /// </summary>
        protected override string TableName => "CustomTemplate";

        protected override string PrimaryKeyName => "CustomTemplateID";

        /// <summary>
        /// Inserts a row and returns its new CustomTemplateID. IsHidden is not written here, and
        /// UpdateCustomTemplate never changes the OrganizationID, LocationID and OnlineUserID set
        /// here.
        /// </summary>
        public static long AddCustomTemplate(
            int organizationId,
            long locationId,
            long onlineUserId,
            ExamCategory examCategory,
            string name,
            string procedureCode,
            string procedureOptions,
            string template)
        {
            using (var conn = GetConnection())
            {
                // Opened before the switch because, on MSSQL and Postgresql, the sequence query
                // runs on this same connection ahead of the insert.
                conn.Open();
                DbCommand cmd;
                // -1 is only a placeholder: each provider case either sets the id (VistaDB sets it
                // after the insert) or throws.
                long customTemplateId = -1;

                switch (DataStore.DataProvider)
                {
                    // On MSSQL and Postgresql the id is taken from seq_CustomTemplate first and
                    // written explicitly into CustomTemplateID, so it is known before the insert
                    // runs.
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_CustomTemplate", conn);
                        customTemplateId = Convert.ToInt64(cmd.ExecuteScalar());
                        // The using block covers only the connection, so each command is disposed
                        // by hand before cmd is reassigned.
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplate (CustomTemplateID, OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES (@CustomTemplateId, @OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_CustomTemplate')", conn);
                        customTemplateId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplate (CustomTemplateID, OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES (@CustomTemplateId, @OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                        break;
                    // VistaDB has no sequence step. The insert and SELECT @@IDENTITY run as one
                    // batch, and ExecuteScalar below reads the identity value it generated.
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO CustomTemplate (OrganizationID, LocationID, OnlineUserID, ExamCategoryID, Name, ProcedureCode, ProcedureOptions, Template) VALUES (@OrganizationId, @LocationId, @OnlineUserId, @ExamCategoryId, @Name, @ProcedureCode, @ProcedureOptions, @Template); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        // A provider outside these three stops here, before any row is written.
                        throw new ArgumentOutOfRangeException();
                }

                // Parameters common to all providers are added after the switch. Their names must
                // match the placeholders in whichever INSERT the switch chose.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                // Cast to short so the stored value matches what the ExamCategory property reads
                // back through Convert.ToInt16.
                cmd.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
                cmd.Parameters.AddWithValue("@Name", name);
                // A null procedure code is sent as DBNull.Value. The (object) cast lets the ??
                // operator combine a string with DBNull.
                cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ProcedureOptions", procedureOptions);
                cmd.Parameters.AddWithValue("@Template", template);

                // Only VistaDB returns the id from this command. The other providers already hold
                // it from the sequence step, so only the insert itself is run.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                    cmd.ExecuteNonQuery();
                else
                    customTemplateId = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.Dispose();
                conn.Close();

                return customTemplateId;
            }
        }

        /// <summary>
        /// Rewrites the editable columns of one row by id, leaving OrganizationID, LocationID,
        /// OnlineUserID and IsHidden as they are. An id that matches no row leaves the table
        /// unchanged and raises no error.
        /// </summary>
        public static void UpdateCustomTemplate(
            long customTemplateId,
            ExamCategory examCategory,
            string name,
            string procedureCode,
            string procedureOptions,
            string template)
        {
            using (var conn = GetConnection())
            using (var cmd = GetCommand(
                "UPDATE CustomTemplate SET ExamCategoryID = @ExamCategoryId, Name = @Name, ProcedureCode = @ProcedureCode, ProcedureOptions = @ProcedureOptions, Template = @Template WHERE CustomTemplateID = @CustomTemplateId", conn))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                cmd.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ProcedureOptions", procedureOptions);
                cmd.Parameters.AddWithValue("@Template", template);

                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the ids of visible rows at one location, in whatever order the database yields
        /// them, or an empty array when none match.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByLocationId(long locationId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT CustomTemplateID FROM CustomTemplate WHERE LocationID = @LocationId AND IsHidden = 'false'", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    // The array is sized from the filled table's row count and then filled by
                    // index. The (long) unboxing requires CustomTemplateID to come back as a
                    // 64-bit integer.
                    var customTemplateIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateIds.Length; i++)
                        customTemplateIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateID"];

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Takes a long organization id, while the next overload takes an int. A call with an int
        /// argument binds to the int overload, which returns long[] instead of
        /// IEnumerable&lt;long&gt;.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByOrganizationId(long organizationId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationId = @OrganizationId AND IsHidden = 'false'", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateIds.Length; i++)
                        customTemplateIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateID"];

                    return customTemplateIds;
                }
            }
        }

        public static long[] GetCustomTemplatesByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationID = @OrganizationId AND IsHidden = 'false'", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateIds.Length; i++)
                        customTemplateIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateID"];

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Pages through an organization's templates, highest id first. Each filter applies only
        /// when its nullable argument has a value, so passing null for isHidden returns hidden and
        /// visible rows alike.
        /// </summary>
        public static IEnumerable<long> GetCustomTemplatesByOrganizationId(
            int organizationId,
            long? locationId,
            long? onlineUserId,
            bool? isHidden,
            int pageNumber,
            int pageSize)
        {
            // Clauses are appended in the same order and under the same conditions as the
            // parameters below, so every placeholder added gets exactly one value.
            var sql = "SELECT CustomTemplateID FROM CustomTemplate WHERE OrganizationID = @OrganizationId";

            if (locationId.HasValue)
                sql += " AND LocationID = @LocationId";

            if (onlineUserId.HasValue)
                sql += " AND OnlineUserID = @OnlineUserId";

            if (isHidden.HasValue)
                sql += " AND IsHidden = @IsHidden";

            // OFFSET requires an ORDER BY. Sorting by descending id puts the highest ids on page
            // 1.
            sql += " ORDER BY CustomTemplateID DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter(sql, conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);

                if (onlineUserId.HasValue)
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                if (isHidden.HasValue)
                    adapter.SelectCommand.Parameters.AddWithValue("@IsHidden", isHidden);

                // pageNumber counts from 1. For example, pageNumber 3 with pageSize 20 gives an
                // offset of (3 - 1) * 20 = 40, so rows 41 to 60 are fetched.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateIds.Length; i++)
                        customTemplateIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateID"];

                    return customTemplateIds;
                }
            }
        }

        /// <summary>
        /// Counts rows under the same optional filters as the paged query, without ORDER BY or
        /// OFFSET, so the total covers every row that query can page through.
        /// </summary>
        public static int GetCustomTemplatesTotalByOrganizationId(
            int organizationId,
            long? locationId,
            long? onlineUserId,
            bool? isHidden)
        {
            var sql = "SELECT COUNT(*) FROM CustomTemplate WHERE OrganizationID = @OrganizationId";

            if (locationId.HasValue)
                sql += " AND LocationID = @LocationId";

            if (onlineUserId.HasValue)
                sql += " AND OnlineUserID = @OnlineUserId";

            if (isHidden.HasValue)
                sql += " AND IsHidden = @IsHidden";

            using (var conn = GetConnection())
            using (var cmd = GetCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                    cmd.Parameters.AddWithValue("@LocationId", locationId);

                if (onlineUserId.HasValue)
                    cmd.Parameters.AddWithValue("@OnlineUserId", onlineUserId);

                if (isHidden.HasValue)
                    cmd.Parameters.AddWithValue("@IsHidden", isHidden);

                conn.Open();
                // Convert.ToInt32 accepts whichever integer type the provider returns for
                // COUNT(*).
                var totalTemplates = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();
                return totalTemplates;
            }
        }

        /// <summary>
        /// Hides or reveals one template. Hidden rows are then left out of the location and
        /// organization lists that filter on IsHidden.
        /// </summary>
        public static void SetIsHiddenForCustomTemplate(
            long customTemplateId, bool isHidden)
        {
            using (var conn = GetConnection())
            using (var cmd = GetCommand(
                "UPDATE CustomTemplate SET IsHidden = @IsHidden WHERE CustomTemplateID = @CustomTemplateId",
                conn))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateID", customTemplateId);
                cmd.Parameters.AddWithValue("@IsHidden", isHidden);

                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Rows[0] throws when no row has this id, so the id must exist. The cast also requires
        /// OrganizationID to come back as exactly int.
        /// </summary>
        public static int GetOrganizationIdForCustomTemplate(long customTemplateId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT OrganizationID FROM CustomTemplate WHERE CustomTemplateID = @CustomTemplateId", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    return (int) dataSet.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        /// <summary>
        /// Deletes one row by id. An unknown id deletes nothing and raises no error.
        /// </summary>
        public static void DeleteCustomTemplate(long customTemplateId)
        {
            using (var conn = GetConnection())
            using (var cmd = GetCommand(
                "DELETE FROM CustomTemplate WHERE CustomTemplateID = @CustomTemplateId", conn))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }
    }
}
