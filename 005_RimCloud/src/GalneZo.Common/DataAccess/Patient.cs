/*
 * Maps the Patient table. An instance exposes one loaded row as typed properties, and static
 * methods check, insert, update, delete and search patient rows, each on its own connection.
 * Inserts that generate an id depend on DataStore.DataProvider: MSSQL and PostgreSQL take the next
 * value from seq_Patient and insert it explicitly, while VistaDB lets the table assign the id and
 * reads it back with @@IDENTITY. Null optional values are written as DBNull.Value. Each list query
 * fills a DataSet and copies its PatientId column into a long array.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace GalneZo.Common.DataAccess
{
    public class Patient : TableRowBase
    {
        /// <summary>
        /// The key value goes to the base constructor, which keeps it as the inherited Id. The
        /// properties below read from the inherited DataRow.
        /// </summary>
        public Patient(long id) : base(id) { }

        #region Fields

        /// <summary>
        /// Returns the inherited Id unchanged. Patient ids are handled as long throughout this
        /// class, while the organization id stored on a patient is an int.
        /// </summary>
        public long PatientId => Id;
        /// <summary>
        /// OrganizationID, FirstName and LastName use plain casts, so a DBNull in any of them
        /// throws InvalidCastException.
        /// </summary>
        public int OrganizationId => (int)DataRow["OrganizationID"];
        public string FirstName => (string)DataRow["FirstName"];
        /// <summary>
        /// The optional text columns are read through GetColumnData with string.Empty passed as the
        /// fallback argument, unlike the plain casts above.
        /// </summary>
        public string MiddleName => GetColumnData("MiddleName", string.Empty);
        public string LastName => (string)DataRow["LastName"];
        public string PreferredName => GetColumnData("PreferredName", string.Empty);
        public string Title => GetColumnData("Title", string.Empty);
        public string NameSuffix => GetColumnData("NameSuffix", string.Empty);
        public string Gender => GetColumnData("Gender", string.Empty);
        /// <summary>
        /// Reads the value as a nullable DateTime with null as the fallback, and a null result
        /// stays null. DateTime.SpecifyKind only changes the Kind flag, not the clock value. A
        /// stored 1980-05-01 00:00 therefore comes back as 1980-05-01 00:00 marked Utc, not shifted
        /// by any local offset.
        /// </summary>
        public DateTime? DateOfBirth
        {
            get
            {
                DateTime? result = GetColumnData<DateTime?>("DateOfBirth", null);
                if (result != null)
                {
                    result = DateTime.SpecifyKind(result.Value, DateTimeKind.Utc);
                }
                return result;
            }
        }
        protected override string TableName => nameof(Patient);
        protected override string PrimaryKeyName => "PatientID";

        #endregion

        /// <summary>
        /// COUNT(1) gives zero or the number of rows with this id, so any nonzero count means the
        /// patient exists. Convert.ToInt32 accepts the scalar whether it comes back boxed as int or
        /// long.
        /// </summary>
        public static bool DoesPatientExist(long patientId)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("SELECT COUNT(1) FROM " + nameof(Patient) + " WHERE " + nameof(PatientId) + " = @" + nameof(patientId), conn))
            {
                command.Parameters.AddWithValue("@" + nameof(patientId), patientId);

                conn.Open();
                var count = Convert.ToInt32(command.ExecuteScalar());
                conn.Close();
                return count != 0;
            }
        }

        // Add and Update methods are part of this API and are expected to have errors with identical primary keys.

        public static void AddPatient(long patientId, int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            // Inserts a row with an id chosen by the caller and fills all ten columns. Each
            // parameter is named after the matching method argument, so the names in the SQL text
            // and in the AddWithValue calls must stay in step.
            using (var conn = GetConnection())
            using (var command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                            nameof(PatientId) + ", " +
                                            nameof(OrganizationId) + ", " +
                                            nameof(FirstName) + ", " +
                                            nameof(MiddleName) + ", " +
                                            nameof(LastName) + ", " +
                                            nameof(PreferredName) + ", " +
                                            nameof(Title) + ", " +
                                            nameof(NameSuffix) + ", " +
                                            nameof(Gender) + ", " +
                                            nameof(DateOfBirth) +
                                            ") VALUES (" +
                                            "@" + nameof(patientId) + ", " +
                                            "@" + nameof(organizationId) + ", " +
                                            "@" + nameof(firstName) + ", " +
                                            "@" + nameof(middleName) + ", " +
                                            "@" + nameof(lastName) + ", " +
                                            "@" + nameof(preferredName) + ", " +
                                            "@" + nameof(title) + ", " +
                                            "@" + nameof(nameSuffix) + ", " +
                                            "@" + nameof(gender) + ", " +
                                            "@" + nameof(dateOfBirth) + ")", conn))
            {
                command.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                // organizationId, firstName and lastName are bound as given. Only the optional
                // fields below are mapped to DBNull.
                command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                // The cast to object lets ?? combine a string with DBNull.Value, so a null
                // optional string is stored as SQL NULL.
                command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                command.Parameters.AddWithValue("@" + nameof(preferredName), (object)preferredName ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(title), (object)title ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(nameSuffix), (object)nameSuffix ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                // The conditional casts to object so that both branches share one type. A null
                // birth date is stored as SQL NULL, and a set date as its DateTime value.
                command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// The connection is opened once and shared by the id lookup and the insert. patientId
        /// starts at -1, but every provider case assigns it and the default case throws, so -1 is
        /// never returned. Each case closes the connection itself, and the outer using then
        /// disposes it.
        /// </summary>
        public static long AddPatient(int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                long patientId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            // MSSQL gets the next value of the seq_Patient sequence in its own
                            // statement first. The id is therefore known before the insert and
                            // appears in the column list.
                            var command = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            // Same columns and same null-to-DBNull mapping as the overload that
                            // takes an explicit id. Only the source of patientId differs.
                            command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                 nameof(PatientId) + ", " +
                                                 nameof(OrganizationId) + ", " +
                                                 nameof(FirstName) + ", " +
                                                 nameof(MiddleName) + ", " +
                                                 nameof(LastName) + ", " +
                                                 nameof(PreferredName) + ", " +
                                                 nameof(Title) + ", " +
                                                 nameof(NameSuffix) + ", " +
                                                 nameof(Gender) + ", " +
                                                 nameof(DateOfBirth) +
                                                 ") VALUES (" +
                                                 "@" + nameof(patientId) + ", " +
                                                 "@" + nameof(organizationId) + ", " +
                                                 "@" + nameof(firstName) + ", " +
                                                 "@" + nameof(middleName) + ", " +
                                                 "@" + nameof(lastName) + ", " +
                                                 "@" + nameof(preferredName) + ", " +
                                                 "@" + nameof(title) + ", " +
                                                 "@" + nameof(nameSuffix) + ", " +
                                                 "@" + nameof(gender) + ", " +
                                                 "@" + nameof(dateOfBirth) + ")", conn);

                            command.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(preferredName), (object)preferredName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(title), (object)title ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(nameSuffix), (object)nameSuffix ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            command.ExecuteNonQuery();
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    case DataProvider.Postgresql:
                        {
                            // PostgreSQL follows the same two steps as MSSQL, with nextval as the
                            // sequence syntax.
                            var command = GetCommand("SELECT nextval('seq_Patient')", conn);
                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            // Same insert text and parameters as the MSSQL branch above, so a
                            // column change has to be made in both.
                            command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                 nameof(PatientId) + ", " +
                                                 nameof(OrganizationId) + ", " +
                                                 nameof(FirstName) + ", " +
                                                 nameof(MiddleName) + ", " +
                                                 nameof(LastName) + ", " +
                                                 nameof(PreferredName) + ", " +
                                                 nameof(Title) + ", " +
                                                 nameof(NameSuffix) + ", " +
                                                 nameof(Gender) + ", " +
                                                 nameof(DateOfBirth) +
                                                 ") VALUES (" +
                                                 "@" + nameof(patientId) + ", " +
                                                 "@" + nameof(organizationId) + ", " +
                                                 "@" + nameof(firstName) + ", " +
                                                 "@" + nameof(middleName) + ", " +
                                                 "@" + nameof(lastName) + ", " +
                                                 "@" + nameof(preferredName) + ", " +
                                                 "@" + nameof(title) + ", " +
                                                 "@" + nameof(nameSuffix) + ", " +
                                                 "@" + nameof(gender) + ", " +
                                                 "@" + nameof(dateOfBirth) + ")", conn);

                            command.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(preferredName), (object)preferredName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(title), (object)title ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(nameSuffix), (object)nameSuffix ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            command.ExecuteNonQuery();
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    case DataProvider.VistaDB:
                        // PatientId is left out of the column list, so VistaDB assigns it. The
                        // batch ends with SELECT @@IDENTITY, so one ExecuteScalar call runs the
                        // insert and returns the new id. Convert.ToInt64 accepts whatever numeric
                        // type that scalar is boxed as.
                        using (var command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                        nameof(OrganizationId) + ", " +
                                                        nameof(FirstName) + ", " +
                                                        nameof(MiddleName) + ", " +
                                                        nameof(LastName) + ", " +
                                                        nameof(PreferredName) + ", " +
                                                        nameof(Title) + ", " +
                                                        nameof(NameSuffix) + ", " +
                                                        nameof(Gender) + ", " +
                                                        nameof(DateOfBirth) +
                                                        ") VALUES (" +
                                                        "@" + nameof(organizationId) + ", " +
                                                        "@" + nameof(firstName) + ", " +
                                                        "@" + nameof(middleName) + ", " +
                                                        "@" + nameof(lastName) + ", " +
                                                        "@" + nameof(preferredName) + ", " +
                                                        "@" + nameof(title) + ", " +
                                                        "@" + nameof(nameSuffix) + ", " +
                                                        "@" + nameof(gender) + ", " +
                                                        "@" + nameof(dateOfBirth) + "); " +
                                                        "SELECT @@IDENTITY;", conn))
                        {
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(preferredName), (object)preferredName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(title), (object)title ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(nameSuffix), (object)nameSuffix ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return patientId;
            }
        }

        /// <summary>
        /// Shorter overload that writes only seven columns. PreferredName, Title and NameSuffix are
        /// missing from every INSERT here, so those columns get whatever the table gives an omitted
        /// column. Apart from that it follows the three provider branches of the full overload.
        /// </summary>
        public static long AddPatient(int organizationId, string firstName, string middleName, string lastName, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                long patientId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            // MSSQL: takes the next seq_Patient value first, then inserts it
                            // explicitly together with the seven supplied columns.
                            var command = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                 nameof(PatientId) + ", " +
                                                 nameof(OrganizationId) + ", " +
                                                 nameof(FirstName) + ", " +
                                                 nameof(MiddleName) + ", " +
                                                 nameof(LastName) + ", " +
                                                 nameof(Gender) + ", " +
                                                 nameof(DateOfBirth) +
                                                 ") VALUES (" +
                                                 "@" + nameof(patientId) + ", " +
                                                 "@" + nameof(organizationId) + ", " +
                                                 "@" + nameof(firstName) + ", " +
                                                 "@" + nameof(middleName) + ", " +
                                                 "@" + nameof(lastName) + ", " +
                                                 "@" + nameof(gender) + ", " +
                                                 "@" + nameof(dateOfBirth) + ")", conn);

                            command.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            command.ExecuteNonQuery();
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    case DataProvider.Postgresql:
                        {
                            // PostgreSQL: same steps as the MSSQL branch, using nextval to get the
                            // id.
                            var command = GetCommand("SELECT nextval('seq_Patient')", conn);
                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                 nameof(PatientId) + ", " +
                                                 nameof(OrganizationId) + ", " +
                                                 nameof(FirstName) + ", " +
                                                 nameof(MiddleName) + ", " +
                                                 nameof(LastName) + ", " +
                                                 nameof(Gender) + ", " +
                                                 nameof(DateOfBirth) +
                                                 ") VALUES (" +
                                                 "@" + nameof(patientId) + ", " +
                                                 "@" + nameof(organizationId) + ", " +
                                                 "@" + nameof(firstName) + ", " +
                                                 "@" + nameof(middleName) + ", " +
                                                 "@" + nameof(lastName) + ", " +
                                                 "@" + nameof(gender) + ", " +
                                                 "@" + nameof(dateOfBirth) + ")", conn);

                            command.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            command.ExecuteNonQuery();
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    case DataProvider.VistaDB:
                        // VistaDB: the table assigns PatientId, and the trailing SELECT @@IDENTITY
                        // returns it from the same ExecuteScalar call.
                        using (var command = GetCommand("INSERT INTO " + nameof(Patient) + " (" +
                                                        nameof(OrganizationId) + ", " +
                                                        nameof(FirstName) + ", " +
                                                        nameof(MiddleName) + ", " +
                                                        nameof(LastName) + ", " +
                                                        nameof(Gender) + ", " +
                                                        nameof(DateOfBirth) +
                                                        ") VALUES (" +
                                                        "@" + nameof(organizationId) + ", " +
                                                        "@" + nameof(firstName) + ", " +
                                                        "@" + nameof(middleName) + ", " +
                                                        "@" + nameof(lastName) + ", " +
                                                        "@" + nameof(gender) + ", " +
                                                        "@" + nameof(dateOfBirth) + "); " +
                                                        "SELECT @@IDENTITY;", conn))
                        {
                            command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                            command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                            command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                            command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);

                            patientId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();
                            conn.Close();
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return patientId;
            }
        }

        /// <summary>
        /// Overwrites all nine non-key columns of the row, OrganizationId included, so this call
        /// can move a patient to another organization. A null optional argument clears the stored
        /// value rather than keeping it, because it is bound as DBNull.Value. An id with no row
        /// updates nothing and raises no error.
        /// </summary>
        public static void UpdatePatient(long patientId, int organizationId, string firstName, string middleName, string lastName, string preferredName, string title, string nameSuffix, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("UPDATE " + nameof(Patient) + " SET " +
                                            nameof(OrganizationId) + " = @" + nameof(organizationId) + ", " +
                                            nameof(FirstName) + " = @" + nameof(firstName) + ", " +
                                            nameof(MiddleName) + " = @" + nameof(middleName) + ", " +
                                            nameof(LastName) + " = @" + nameof(lastName) + ", " +
                                            nameof(PreferredName) + " = @" + nameof(preferredName) + ", " +
                                            nameof(Title) + " = @" + nameof(title) + ", " +
                                            nameof(NameSuffix) + " = @" + nameof(nameSuffix) + ", " +
                                            nameof(Gender) + " = @" + nameof(gender) + ", " +
                                            nameof(DateOfBirth) + " = @" + nameof(dateOfBirth) + " " +
                                            "WHERE " + nameof(PatientId) + " = @" + nameof(patientId), conn))
            {
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                command.Parameters.AddWithValue("@" + nameof(preferredName), (object)preferredName ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(title), (object)title ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(nameSuffix), (object)nameSuffix ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);
                // The key parameter is added last, after the SET values, matching where @patientId
                // appears in the WHERE clause.
                command.Parameters.AddWithValue("@" + nameof(patientId), patientId);

                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Updates only the names, gender and birth date. OrganizationId, PreferredName, Title and
        /// NameSuffix keep their stored values. A null middleName, gender or dateOfBirth still
        /// clears that column, because each is bound as DBNull.Value.
        /// </summary>
        public static void UpdatePatient(long patientId, string firstName, string middleName, string lastName, string gender, DateTime? dateOfBirth)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("UPDATE " + nameof(Patient) + " SET " +
                                            nameof(FirstName) + " = @" + nameof(firstName) + ", " +
                                            nameof(MiddleName) + " = @" + nameof(middleName) + ", " +
                                            nameof(LastName) + " = @" + nameof(lastName) + ", " +
                                            nameof(Gender) + " = @" + nameof(gender) + ", " +
                                            nameof(DateOfBirth) + " = @" + nameof(dateOfBirth) + " " +
                                            "WHERE " + nameof(PatientId) + " = @" + nameof(patientId), conn))
            {
                command.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                command.Parameters.AddWithValue("@" + nameof(middleName), (object)middleName ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                command.Parameters.AddWithValue("@" + nameof(gender), (object)gender ?? DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(dateOfBirth), dateOfBirth.HasValue ? dateOfBirth.Value : (object)DBNull.Value);
                command.Parameters.AddWithValue("@" + nameof(patientId), patientId);

                conn.Open();
                command.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Returns a fully built array, not a lazy sequence. The connection and DataSet are
        /// therefore disposed before the caller enumerates, and an organization with no patients
        /// yields an empty array.
        /// </summary>
        public static IEnumerable<long> GetPatientsByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId), conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var patientIds = new long[ds.Tables[0].Rows.Count];
                    for (int i = 0; i < patientIds.Length; i++)
                    {
                        // Unboxing with (long) requires the PatientId column to come back as a
                        // boxed long. The value is read by the column name taken from
                        // nameof(PatientId).
                        patientIds[i] = (long)ds.Tables[0].Rows[i][nameof(PatientId)];
                    }

                    return patientIds;
                }
            }
        }

        /// <summary>
        /// Lists patients of one organization whose id does not appear in the ExternalPatient
        /// table. ORDER BY PatientId ASC keeps the pages in a stable order, and OFFSET/FETCH needs
        /// it.
        /// </summary>
        public static IEnumerable<long> GetUnlinkedPatientsByOrganizationId(int organizationId, int? pageNumber, int? pageSize)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND " + nameof(PatientId) + " NOT IN (select " + nameof(PatientId) + " from " + nameof(ExternalPatient) + ") ORDER BY " + nameof(PatientId) + " ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                // With pageNumber 3 and pageSize 20 the offset is (3 - 1) * 20 = 40, so rows 41 to
                // 60 come back. If either value is null the lifted arithmetic gives null and ??
                // makes the offset 0. A null pageSize also sets the fetch count to int.MaxValue,
                // so the whole list comes back. A null pageNumber with pageSize 20 gives the first
                // 20 rows.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize ?? 0);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize ?? int.MaxValue);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    var patientIds = new long[ds.Tables[0].Rows.Count];
                    for (int i = 0; i < patientIds.Length; i++)
                    {
                        patientIds[i] = (long)ds.Tables[0].Rows[i][nameof(PatientId)];
                    }

                    return patientIds;
                }
            }
        }

        /// <summary>
        /// Counts rows with the same filter as GetUnlinkedPatientsByOrganizationId but without
        /// paging. For example, a count of 45 with page size 20 means pages 1 to 3, with 5 rows on
        /// the last page.
        /// </summary>
        public static int GetUnlinkedPatientsTotalByOrganizationId(int organizationId)
        {
            using (var conn = GetConnection())
            using (var command = GetCommand("SELECT COUNT(*) FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND " + nameof(PatientId) + " NOT IN (select " + nameof(PatientId) + " from " + nameof(ExternalPatient) + ")", conn))
            {
                command.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                conn.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// Finds patients of one organization whose first or last name contains the query string.
        /// The connection is opened before the switch so both adapters fill on it, and it is closed
        /// after the ids are copied out.
        /// </summary>
        public static IEnumerable<long> GetPatientsForOrganizationByQuery(int organizationId, string query)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DataSet ds;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                    {
                        // MSSQL and VistaDB build the pattern inside the SQL by joining '%' on
                        // both sides of the parameter, so the raw query is bound. It is bound
                        // twice, once for each name. The query "ann" matches a FirstName of
                        // "Joanne" or a LastName of "Hannaford".
                        using var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND (" + nameof(FirstName) + " LIKE '%' + @" + nameof(FirstName) + " + '%' OR " + nameof(LastName) + " LIKE '%' + @" + nameof(LastName) + " + '%')", conn);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(FirstName), query);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(LastName), query);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                        using (ds = new DataSet())
                        {
                            adapter.Fill(ds);
                        }
                        adapter.Dispose();
                        break;
                    }
                    case DataProvider.Postgresql:
                    {
                        // PostgreSQL joins strings with || rather than +, so the % wildcards are
                        // added in C# instead. ILIKE matches without regard to case. An empty
                        // query becomes "%%", which matches every non-null name in the
                        // organization.
                        using var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND (" + nameof(FirstName) + " ILIKE @" + nameof(FirstName) + " OR " + nameof(LastName) + " ILIKE @" + nameof(LastName) + ")", conn);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(FirstName), "%" + query + "%");
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(LastName), "%" + query + "%");
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                        using (ds = new DataSet())
                        {
                            adapter.Fill(ds);
                        }
                        adapter.Dispose();
                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Both provider branches fill ds, so the copy into the long array is shared and
                // runs once after the switch.
                var patientIds = new long[ds.Tables[0].Rows.Count];
                for (int i = 0; i < patientIds.Length; i++)
                {
                    patientIds[i] = (long)ds.Tables[0].Rows[i][nameof(PatientId)];
                }

                ds.Dispose();

                // Fill leaves a connection that was already open still open, so it is closed here
                // before the using block disposes it.
                conn.Close();

                return patientIds;
            }
        }

        /// <summary>
        /// Both names must match (AND), each as a substring of its own column. Otherwise this
        /// follows the same provider split as GetPatientsForOrganizationByQuery.
        /// </summary>
        public static IEnumerable<long> GetPatientsForOrganizationByFirstLast(int organizationId, string firstName, string lastName)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DataSet ds;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                    case DataProvider.VistaDB:
                    {
                        // MSSQL and VistaDB add the % wildcards inside the SQL around each bound
                        // name.
                        using var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND " + nameof(FirstName) + " LIKE '%' + @" + nameof(firstName) + " + '%' AND " + nameof(LastName) + " LIKE '%' + @" + nameof(lastName) + " + '%'", conn);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(firstName), firstName);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(lastName), lastName);
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                        using (ds = new DataSet())
                        {
                            adapter.Fill(ds);
                        }
                        adapter.Dispose();
                        break;
                    }
                    case DataProvider.Postgresql:
                    {
                        using var adapter = GetDataAdapter("SELECT " + nameof(PatientId) + " FROM " + nameof(Patient) + " WHERE " + nameof(OrganizationId) + " = @" + nameof(organizationId) + " AND " + nameof(FirstName) + " ILIKE @" + nameof(firstName) + " AND " + nameof(LastName) + " ILIKE @" + nameof(lastName), conn);
                        // In C#, "%" + null + "%" is "%%". On PostgreSQL a null firstName or
                        // lastName therefore matches any non-null value in that column, and the
                        // search narrows on the other name only.
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(firstName), "%" + firstName + "%");
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(lastName), "%" + lastName + "%");
                        adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(organizationId), organizationId);
                        using (ds = new DataSet())
                        {
                            adapter.Fill(ds);
                        }
                        adapter.Dispose();
                        break;
                    }
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                var patientIds = new long[ds.Tables[0].Rows.Count];
                for (int i = 0; i < patientIds.Length; i++)
                {
                    patientIds[i] = (long)ds.Tables[0].Rows[i][nameof(PatientId)];
                }

                ds.Dispose();

                conn.Close();

                return patientIds;
            }
        }

        /// <summary>
        /// Reads a single patient's organization id through a DataSet. If no row has this id,
        /// Rows[0] throws IndexOutOfRangeException. A DBNull in OrganizationID makes the int cast
        /// throw InvalidCastException.
        /// </summary>
        public static int GetOrganizationIdForPatient(long patientId)
        {
            using (var conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT " + nameof(OrganizationId) + " FROM " + nameof(Patient) + " WHERE " + nameof(PatientId) + " = @" + nameof(patientId), conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@" + nameof(patientId), patientId);
                using (var ds = new DataSet())
                {
                    adapter.Fill(ds);

                    return (int)ds.Tables[0].Rows[0][nameof(OrganizationId)];
                }
            }
        }

        /// <summary>
        /// The using declarations dispose the command and the connection when the method ends.
        /// Deleting an id that has no row affects nothing and raises no error, because the row
        /// count is discarded.
        /// </summary>
        public static void DeletePatient(long patientId)
        {
            using var conn = GetConnection();
            using var command = GetCommand("DELETE FROM " + nameof(Patient) + " WHERE " + nameof(PatientId) + " = @" + nameof(patientId), conn);
            command.Parameters.AddWithValue("@" + nameof(patientId), patientId);

            conn.Open();
            command.ExecuteNonQuery();
            conn.Close();
        }
    }
}
