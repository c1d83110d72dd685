/*
 * Reads and writes rows of the CustomTemplateOrder table. Each row holds a name, a location and a
 * list of integers, tied either to a built-in Template value or to one custom template id.
 * Instances are built from an id through TableRowBase and read their columns from DataRow. Static
 * methods open a connection on each call to list ids, insert, delete and look up the owning
 * organization. The integer list is stored as one string, written with FromIntArrayToString and
 * read back with FromStringToIntArray. On MSSQL and Postgresql inserts take the new id from a
 * sequence, and on VistaDB from an identity column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Columns read by direct cast throw on DBNull; only CustomTemplateID falls back to a default
    /// through GetColumnData.
    /// </summary>
    public class CustomTemplateOrder : TableRowBase
    {
        public CustomTemplateOrder(long id) : base(id) { }

        public long CustomTemplateOrderId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long LocationId => (long)DataRow["LocationID"];

        /// <summary>
        /// Read with Convert.ToInt16 so it matches the short value that both Add overloads write.
        /// The second overload always writes Template.CustomTemplate.
        /// </summary>
        public Template Template => (Template)Convert.ToInt16(DataRow["TemplateID"]);

        /// <summary>
        /// The first AddCustomTemplateOrder overload leaves CustomTemplateID out of its INSERT, so
        /// those rows rely on the null default given here. The second overload sets it.
        /// </summary>
        public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID", null);

        public string Name => (string)DataRow["Name"];

        /// <summary>
        /// Parsed again on every access rather than cached. This is the inverse of the
        /// FromIntArrayToString call used on insert.
        /// </summary>
        public int[] CustomOrder => ((string)DataRow["CustomOrder"]).FromStringToIntArray();

        protected override string TableName => "CustomTemplateOrder";

        protected override string PrimaryKeyName => "CustomTemplateOrderID";

        /// <summary>
        /// Lists order ids at one location for one built-in Template value, or returns an empty
        /// array when none match.
        /// </summary>
        public static long[] GetCustomTemplateOrdersByLocationId(
            long locationId, Template template)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter(
                "SELECT CustomTemplateOrderID FROM CustomTemplateOrder WHERE LocationID = @LocationId AND TemplateID = @TemplateId", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                // Cast to short to match how both Add overloads write TemplateID.
                adapter.SelectCommand.Parameters.AddWithValue("@TemplateId", (short)template);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateOrderIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateOrderIds.Length; i++)
                        customTemplateOrderIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateOrderID"];

                    return customTemplateOrderIds;
                }
            }
        }

        /// <summary>
        /// Lists order ids at one location that are linked to one custom template id, as written by
        /// the second AddCustomTemplateOrder overload.
        /// </summary>
        public static long[] GetCustomTemplateOrdersByLocationId(
            long locationId, long customTemplateId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter(
                "SELECT CustomTemplateOrderID FROM CustomTemplateOrder WHERE LocationID = @LocationId AND CustomTemplateID = @CustomTemplateID", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId);
                adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateOrderIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateOrderIds.Length; i++)
                        customTemplateOrderIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateOrderID"];

                    return customTemplateOrderIds;
                }
            }
        }

        /// <summary>
        /// Lists every order id of an organization, whatever its template or location.
        /// </summary>
        public static long[] GetCustomTemplateOrdersByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter(
                "SELECT CustomTemplateOrderID FROM CustomTemplateOrder WHERE OrganizationID = @OrganizationId", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    var customTemplateOrderIds = new long[dataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < customTemplateOrderIds.Length; i++)
                        customTemplateOrderIds[i] = (long)dataSet.Tables[0].Rows[i]["CustomTemplateOrderID"];

                    return customTemplateOrderIds;
                }
            }
        }

        /// <summary>
        /// Inserts an order tied to a built-in Template value and returns its new id.
        /// CustomTemplateID is not written.
        /// </summary>
        public static long AddCustomTemplateOrder(
            int organizationId,
            long locationId,
            Template template,
            string name,
            int[] customOrder)
        {
            using (var conn = GetConnection())
            {
                // Opened first because, on MSSQL and Postgresql, the sequence query shares this
                // connection with the insert.
                conn.Open();
                DbCommand cmd;
                // -1 is a placeholder: each case either sets the id (VistaDB sets it after the
                // insert) or throws.
                long customTemplateOrderId = -1;

                switch (DataStore.DataProvider)
                {
                    // MSSQL and Postgresql draw the id from seq_CustomTemplateOrder and insert it
                    // explicitly, so it is known before the insert.
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_CustomTemplateOrder", conn);
                        customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @Name, @CustomOrder)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_CustomTemplateOrder')", conn);
                        customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @Name, @CustomOrder)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
                        break;
                    // On VistaDB the identity column assigns the id, and the batched SELECT
                    // @@IDENTITY returns it.
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (OrganizationID, LocationID, TemplateID, Name, CustomOrder) VALUES (@OrganizationId, @LocationId, @TemplateId, @Name, @CustomOrder); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Shared parameters follow the switch. Their names must match the placeholders of
                // whichever INSERT was chosen.
                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@TemplateId", (short)template);
                cmd.Parameters.AddWithValue("@Name", name);
                // The int array is flattened into one string column; CustomOrder reads it back
                // with FromStringToIntArray.
                cmd.Parameters.AddWithValue("@CustomOrder", customOrder.FromIntArrayToString());

                // Only VistaDB reads the id from this command's result; the other providers got it
                // from the sequence.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                    cmd.ExecuteNonQuery();
                else
                    customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.Dispose();
                conn.Close();

                return customTemplateOrderId;
            }
        }

        /// <summary>
        /// Inserts an order tied to a custom template. TemplateID is forced to
        /// Template.CustomTemplate and the given id goes into CustomTemplateID, so the
        /// customTemplateId overload of GetCustomTemplateOrdersByLocationId finds the row.
        /// </summary>
        public static long AddCustomTemplateOrder(
            int organizationId,
            long locationId,
            long customTemplateId,
            string name,
            int[] customOrder)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                DbCommand cmd;
                long customTemplateOrderId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_CustomTemplateOrder", conn);
                        customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_CustomTemplateOrder')", conn);
                        customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();

                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (CustomTemplateOrderID, OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@CustomTemplateOrderId, @OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder)", conn);
                        cmd.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
                        break;
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO CustomTemplateOrder (OrganizationID, LocationID, TemplateID, CustomTemplateID, Name, CustomOrder) VALUES (@OrganizationId, @LocationId, @TemplateId, @CustomTemplateId, @Name, @CustomOrder); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                // A fixed value rather than an argument, so every row from this overload carries
                // the same TemplateID.
                cmd.Parameters.AddWithValue("@TemplateId", (short)Template.CustomTemplate);
                cmd.Parameters.AddWithValue("@CustomTemplateId", customTemplateId);
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@CustomOrder", customOrder.FromIntArrayToString());

                if (DataStore.DataProvider != DataProvider.VistaDB)
                    cmd.ExecuteNonQuery();
                else
                    customTemplateOrderId = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.Dispose();
                conn.Close();

                return customTemplateOrderId;
            }
        }

        /// <summary>
        /// Deletes one order by id. An unknown id deletes nothing and raises no error.
        /// </summary>
        public static void DeleteCustomTemplateOrder(long customTemplateOrderId)
        {
            using (var conn = GetConnection())
            using (var cmd = GetCommand(
                "DELETE FROM CustomTemplateOrder WHERE CustomTemplateOrderID = @CustomTemplateOrderId", conn))
            {
                cmd.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Rows[0] throws when no order has this id. The cast also requires OrganizationID to come
        /// back as exactly int.
        /// </summary>
        public static int GetOrganizationIdForCustomTemplateOrder(long customTemplateOrderId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT OrganizationID FROM CustomTemplateOrder WHERE CustomTemplateOrderID = @CustomTemplateOrderId", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@CustomTemplateOrderId", customTemplateOrderId);

                using (var dataSet = new DataSet())
                {
                    adapter.Fill(dataSet);
                    return (int) dataSet.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }
    }
}
