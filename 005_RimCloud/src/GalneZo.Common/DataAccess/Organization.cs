/*
 * Reads and writes rows of the Organization table using the connection and command helpers
 * inherited from TableRowBase. An instance exposes the columns of one loaded row as typed
 * properties. Each static method opens its own connection, runs one parameterised statement and
 * closes the connection again. The AddOrganization overload without an id first gets the next id
 * in a way chosen by DataStore.DataProvider, then inserts the row. Table and column names in the
 * SQL come from nameof on the class and its properties, so renaming the class or a property
 * changes the SQL it sends.
 */
using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class Organization : TableRowBase
    {
        /// <summary>
        /// The key value goes to the base constructor, which keeps it as the inherited Id. The
        /// column properties below read from the inherited DataRow.
        /// </summary>
        public Organization(long id) : base(id) { }

        #region Fields

        /// <summary>
        /// Narrows the inherited Id to int, because every static method in this class takes the
        /// organization id as an int.
        /// </summary>
        public int OrganizationId => (int)Id;
        /// <summary>
        /// These are plain casts, so a DBNull in Alias or Name throws InvalidCastException instead
        /// of returning null.
        /// </summary>
        public string Alias => (string)DataRow["Alias"];
        public string Name => (string)DataRow["Name"];
        protected override string TableName => nameof(Organization);
        protected override string PrimaryKeyName => "OrganizationID";

        #endregion

        /// <summary>
        /// COUNT(1) returns zero or the number of matching rows, so any nonzero count means the id
        /// exists. Convert.ToInt32 accepts the scalar whether the provider boxes the count as int
        /// or as long.
        /// </summary>
        public static bool DoesOrganizationExist(int organizationId)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("SELECT COUNT(1) FROM " + nameof(Organization) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId), conn))
            {
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);

                conn.Open();
                var count = Convert.ToInt32(command.ExecuteScalar());
                conn.Close();
                return count != 0;
            }
        }

        // Add and Update methods are part of this API and are expected to have errors with identical primary keys.

        public static void AddOrganization(int organizationId, string alias, string name)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("INSERT INTO " + nameof(Organization) + " (" +
                                            nameof(OrganizationId) + ", " +
                                            nameof(Alias) + ", " +
                                            nameof(Name) +
                                            ") VALUES (" +
                                            "@" + nameof(organizationId) + ", " +
                                            "@" + nameof(alias) + ", " +
                                            "@" + nameof(name) + ")", conn))
            {
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                command.Parameters.AddWithValue("@" + nameof(alias), alias);
                command.Parameters.AddWithValue("@" + nameof(name), name);

                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// The connection is opened once and stays open, so the id lookup and the insert run one
        /// after the other on it. An unknown provider throws ArgumentOutOfRangeException before
        /// anything is inserted, and the using block still disposes the connection.
        /// </summary>
        public static int AddOrganization(string alias, string name)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand command;
                int organizationId;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // MSSQL and PostgreSQL each take the next value from a database sequence
                        // named seq_Organization, each in its own syntax.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_Organization", conn);
                        organizationId = Convert.ToInt32(command.ExecuteScalar());
                        command.Dispose();
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_Organization')", conn);
                        organizationId = Convert.ToInt32(command.ExecuteScalar());
                        command.Dispose();
                        break;
                    case DataProvider.VistaDB:
                        // VistaDB gets the next id from the table itself as the highest id plus
                        // one. COALESCE turns the NULL from an empty table into 0, so the first id
                        // is 1; with ids 3 and 7 present the next id is 8.
                        command = GetCommand("SELECT COALESCE(MAX(" + nameof(OrganizationId) + "), 0) + 1 FROM " + nameof(Organization), conn);
                        organizationId = Convert.ToInt32(command.ExecuteScalar());
                        command.Dispose();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // For every provider the id is written explicitly. The command variable is reused
                // here only after the lookup command has been disposed.
                command = GetCommand("INSERT INTO " + nameof(Organization) + " (" +
                                                nameof(OrganizationId) + ", " +
                                                nameof(Alias) + ", " +
                                                nameof(Name) +
                                                ") VALUES (" +
                                                "@" + nameof(organizationId) + ", " +
                                                "@" + nameof(alias) + ", " +
                                                "@" + nameof(name) + ")", conn);

                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                command.Parameters.AddWithValue("@" + nameof(alias), alias);
                command.Parameters.AddWithValue("@" + nameof(name), name);

                command.ExecuteNonQuery();
                command.Dispose();
                conn.Close();

                return organizationId;
            }
        }

        /// <summary>
        /// Overwrites Alias and Name of the given id. An id with no row updates zero rows and
        /// raises no error, because the count from ExecuteNonQuery is discarded.
        /// </summary>
        public static void UpdateOrganization(int organizationId, string alias, string name)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("UPDATE " + nameof(Organization) + " SET " +
                                            nameof(Alias) + " = @" + nameof(alias) + ", " +
                                            nameof(Name) + " = @" + nameof(name) + " " +
                                            "WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId), conn))
            {
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                command.Parameters.AddWithValue("@" + nameof(alias), alias);
                command.Parameters.AddWithValue("@" + nameof(name), name);

                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// The using declarations dispose the command and the connection when the method ends.
        /// Deleting an id that does not exist affects no rows and raises no error.
        /// </summary>
        public static void DeleteOrganization(int organizationId)
        {
            using var conn = GetConnection();
            using var command = GetCommand("DELETE FROM " + nameof(Organization) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId), conn);
            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);

            conn.Open();
            command.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Returns the lowest OrganizationId. OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY keeps only the
        /// first row of the ascending ORDER BY, and that syntax needs the ORDER BY clause.
        /// </summary>
        public static int GetFirstOrganization()
        {
            int result;

            using (var conn = GetConnection())
            using (var command = GetCommand("SELECT " + nameof(OrganizationId) + " FROM " + nameof(Organization) + " ORDER BY " + nameof(OrganizationId) + " OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", conn))
            {
                conn.Open();
                // On an empty table ExecuteScalar returns null, the int? cast keeps that null, and
                // ?? turns it into -1. Callers therefore get -1 when no organization exists.
                result = (int?)command.ExecuteScalar() ?? -1;
                conn.Close();
            }

            return result;
        }
    }
}
