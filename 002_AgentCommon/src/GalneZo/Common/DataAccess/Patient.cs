using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class Patient : TableRowBase
    {
        public Patient(long id) : base(id)
        {
        }

        public long PatientId => Id;
        public int OrganizationId => (int) DataRow["OrganizationID"];
        public string FirstName => (string) DataRow["FirstName"];
        public string MiddleName => GetColumnData("MiddleName", string.Empty);
        public string LastName => (string) DataRow["LastName"];
        public string PreferredName => GetColumnData("PreferredName", string.Empty);
        public string Title => GetColumnData("Title", string.Empty);
        public string NameSuffix => GetColumnData("NameSuffix", string.Empty);
        public string Gender => GetColumnData("Gender", string.Empty);

        public DateTime? DateOfBirth
        {
            get
            {
                var value = GetColumnData<DateTime?>("DateOfBirth", null);

                return value != null ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value;
            }
        }

        protected override string TableName => "Patient";

        protected override string PrimaryKeyName => "PatientID";

        public static bool DoesPatientExist(long patientId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("SELECT COUNT(1) FROM Patient WHERE PatientID = @PatientId", conn);

            cmd.Parameters.AddWithValue("@PatientId", patientId);

            conn.Open();

            var result = Convert.ToInt32(cmd.ExecuteScalar());

            conn.Close();

            return result != 0;
        }

        public static void AddPatient(long patientId,
                                      int organizationId,
                                      string firstName,
                                      string middleName,
                                      string lastName,
                                      string preferredName,
                                      string title,
                                      string nameSuffix,
                                      string gender,
                                      DateTime? dateOfBirth)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)", conn);

            cmd.Parameters.AddWithValue("@PatientId", patientId);
            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@FirstName", firstName);
            cmd.Parameters.AddWithValue("@MiddleName", middleName != null ? middleName : DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", lastName);
            cmd.Parameters.AddWithValue("@PreferredName", preferredName != null ? preferredName : DBNull.Value);
            cmd.Parameters.AddWithValue("@Title", title != null ? title : DBNull.Value);
            cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix != null ? nameSuffix : DBNull.Value);
            cmd.Parameters.AddWithValue("@Gender", gender != null ? gender : DBNull.Value);
            cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth.HasValue ? dateOfBirth.Value : DBNull.Value);

            conn.Open();

            cmd.ExecuteNonQuery();

            conn.Close();
        }

        public static long AddPatient(int organizationId,
                                      string firstName,
                                      string middleName,
                                      string lastName,
                                      string preferredName,
                                      string title,
                                      string nameSuffix,
                                      string gender,
                                      DateTime? dateOfBirth)
        {
            using var conn = GetConnection();
            conn.Open();

            DbCommand cmd;

            long newId = -1;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    cmd = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)",
                        conn);
                    cmd.Parameters.AddWithValue("@PatientId", newId);
                    break;
                case DataProvider.Postgresql:
                    cmd = GetCommand("SELECT nextval('seq_Patient')", conn);
                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth)",
                        conn);
                    cmd.Parameters.AddWithValue("@PatientId", newId);
                    break;
                case DataProvider.VistaDB:
                    cmd = GetCommand(
                        "INSERT INTO Patient (OrganizationID, FirstName, MiddleName, LastName, PreferredName, Title, NameSuffix, Gender, DateOfBirth) VALUES (@OrganizationId, @FirstName, @MiddleName, @LastName, @PreferredName, @Title, @NameSuffix, @Gender, @DateOfBirth); SELECT @@IDENTITY;",
                        conn);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@FirstName", firstName);
            cmd.Parameters.AddWithValue("@MiddleName", middleName != null ? middleName : DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", lastName);
            cmd.Parameters.AddWithValue("@PreferredName", preferredName != null ? preferredName : DBNull.Value);
            cmd.Parameters.AddWithValue("@Title", title != null ? title : DBNull.Value);
            cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix != null ? nameSuffix : DBNull.Value);
            cmd.Parameters.AddWithValue("@Gender", gender != null ? gender : DBNull.Value);
            cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth.HasValue ? dateOfBirth.Value : DBNull.Value);

            if (DataStore.DataProvider != DataProvider.VistaDB)
                cmd.ExecuteNonQuery();
            else
                newId = Convert.ToInt64(cmd.ExecuteScalar());

            cmd.Dispose();
            conn.Close();

            return newId;
        }

        public static long AddPatient(int organizationId,
                                      string firstName,
                                      string middleName,
                                      string lastName,
                                      string gender,
                                      DateTime? dateOfBirth)
        {
            using var conn = GetConnection();
            conn.Open();

            DbCommand cmd;

            long newId = -1;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    cmd = GetCommand("SELECT NEXT VALUE FOR seq_Patient", conn);
                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Gender, @DateOfBirth)",
                        conn);
                    cmd.Parameters.AddWithValue("@PatientId", newId);
                    break;
                case DataProvider.Postgresql:
                    cmd = GetCommand("SELECT nextval('seq_Patient')", conn);
                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO Patient (PatientID, OrganizationID, FirstName, MiddleName, LastName, Gender, DateOfBirth) VALUES (@PatientId, @OrganizationId, @FirstName, @MiddleName, @LastName, @Gender, @DateOfBirth)",
                        conn);
                    cmd.Parameters.AddWithValue("@PatientId", newId);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@FirstName", firstName);
            cmd.Parameters.AddWithValue("@MiddleName", middleName != null ? middleName : DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", lastName);
            cmd.Parameters.AddWithValue("@Gender", gender != null ? gender : DBNull.Value);
            cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth.HasValue ? dateOfBirth.Value : DBNull.Value);

            cmd.ExecuteNonQuery();
            cmd.Dispose();
            conn.Close();

            return newId;
        }

        public static void UpdatePatient(long patientId,
                                         int organizationId,
                                         string firstName,
                                         string middleName,
                                         string lastName,
                                         string preferredName,
                                         string title,
                                         string nameSuffix,
                                         string gender,
                                         DateTime? dateOfBirth)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("UPDATE Patient SET OrganizationID = @OrganizationId, FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, PreferredName = @PreferredName, Title = @Title, NameSuffix = @NameSuffix, Gender = @Gender, DateOfBirth = @DateOfBirth WHERE PatientID = @PatientId", conn);

            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@FirstName", firstName);
            cmd.Parameters.AddWithValue("@MiddleName", middleName != null ? middleName : DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", lastName);
            cmd.Parameters.AddWithValue("@PreferredName", preferredName != null ? preferredName : DBNull.Value);
            cmd.Parameters.AddWithValue("@Title", title != null ? title : DBNull.Value);
            cmd.Parameters.AddWithValue("@NameSuffix", nameSuffix != null ? nameSuffix : DBNull.Value);
            cmd.Parameters.AddWithValue("@Gender", gender != null ? gender : DBNull.Value);
            cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth.HasValue ? dateOfBirth.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@PatientId", patientId);

            conn.Open();

            cmd.ExecuteNonQuery();

            conn.Close();
        }

        public static void UpdatePatient(long patientId,
                                         string firstName,
                                         string middleName,
                                         string lastName,
                                         string gender,
                                         DateTime? dateOfBirth)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("UPDATE Patient SET FirstName = @FirstName, MiddleName = @MiddleName, LastName = @LastName, Gender = @Gender, DateOfBirth = @DateOfBirth WHERE PatientID = @PatientId", conn);

            cmd.Parameters.AddWithValue("@FirstName", firstName);
            cmd.Parameters.AddWithValue("@MiddleName", middleName != null ? middleName : DBNull.Value);
            cmd.Parameters.AddWithValue("@LastName", lastName);
            cmd.Parameters.AddWithValue("@Gender", gender != null ? gender : DBNull.Value);
            cmd.Parameters.AddWithValue("@DateOfBirth", dateOfBirth.HasValue ? dateOfBirth.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@PatientId", patientId);

            conn.Open();

            cmd.ExecuteNonQuery();

            conn.Close();
        }

        public static IEnumerable<long> GetPatientsByOrganizationId(int organizationId)
        {
            using var conn = GetConnection();
            using var cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId", conn);

            cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

            using var ds = new DataSet();

            cmd.Fill(ds);

            var result = new long[ds.Tables[0].Rows.Count];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (long) ds.Tables[0].Rows[i]["PatientID"];
            }

            return result;
        }

        public static IEnumerable<long> GetUnlinkedPatientsByOrganizationId(int organizationId, int? pageNumber, int? pageSize)
        {
            var sqlString = "SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND PatientID NOT IN (select PatientID from ExternalPatient) ORDER BY PatientID ASC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY";

            using var conn = GetConnection();

            using var cmd = GetDataAdapter(sqlString, conn);

            cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
            cmd.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

            using var ds = new DataSet();

            cmd.Fill(ds);

            var result = new long[ds.Tables[0].Rows.Count];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (long)ds.Tables[0].Rows[i]["PatientID"];
            }

            return result;
        }

        public static int GetUnlinkedPatientsTotalByOrganizationId(int organizationId)
        {
            using var conn = GetConnection();
            using var cmd = GetCommand("SELECT COUNT(*) FROM Patient WHERE OrganizationID = @OrganizationId AND PatientID NOT IN (select PatientID from ExternalPatient)", conn);

            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);

            conn.Open();

            var result = Convert.ToInt32(cmd.ExecuteScalar());

            conn.Close();

            return result;
        }

        public static IEnumerable<long> GetPatientsForOrganizationByQuery(int organizationId, string query)
        {
            using DataStore.LockedConnection conn = GetConnection();
            conn.Open();

            DbDataAdapter cmd;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                case DataProvider.VistaDB:
                    cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND (FirstName LIKE '%' + @FirstName + '%' OR LastName LIKE '%' + @LastName + '%')", conn);

                    cmd.SelectCommand.Parameters.AddWithValue("@FirstName", query);
                    cmd.SelectCommand.Parameters.AddWithValue("@LastName", query);
                    break;
                case DataProvider.Postgresql:
                    cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND (FirstName ILIKE @FirstName OR LastName ILIKE @LastName)", conn);

                    cmd.SelectCommand.Parameters.AddWithValue("@FirstName", $"%{query}%");
                    cmd.SelectCommand.Parameters.AddWithValue("@LastName", $"%{query}%");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

            using var ds = new DataSet();

            cmd.Fill(ds);

            var result = new long[ds.Tables[0].Rows.Count];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (long) ds.Tables[0].Rows[i]["PatientID"];
            }

            cmd.Dispose();

            conn.Close();

            return result;
        }

        public static IEnumerable<long> GetPatientsForOrganizationByFirstLast(int organizationId, string firstName, string lastName)
        {
            using DataStore.LockedConnection conn = GetConnection();

            conn.Open();

            DbDataAdapter cmd;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                case DataProvider.VistaDB:
                    cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND FirstName LIKE '%' + @FirstName + '%' AND LastName LIKE '%' + @LastName + '%'", conn);

                    cmd.SelectCommand.Parameters.AddWithValue("@FirstName", firstName);
                    cmd.SelectCommand.Parameters.AddWithValue("@LastName", lastName);
                    break;
                case DataProvider.Postgresql:
                    cmd = GetDataAdapter("SELECT PatientID FROM Patient WHERE OrganizationID = @OrganizationId AND FirstName ILIKE @FirstName AND LastName ILIKE @LastName", conn);

                    cmd.SelectCommand.Parameters.AddWithValue("@FirstName", $"%{firstName}%");
                    cmd.SelectCommand.Parameters.AddWithValue("@LastName", $"%{lastName}%");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cmd.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

            using var ds = new DataSet();

            cmd.Fill(ds);

            var result = new long[ds.Tables[0].Rows.Count];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (long) ds.Tables[0].Rows[i]["PatientID"];
            }

            cmd.Dispose();

            conn.Close();

            return result;
        }

        public static int GetOrganizationIdForPatient(long patientId)
        {
            using var conn = GetConnection();
            using var cmd = GetDataAdapter("SELECT OrganizationID FROM Patient WHERE PatientID = @PatientId", conn);

            cmd.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

            using var ds = new DataSet();

            cmd.Fill(ds);

            var result = (int) ds.Tables[0].Rows[0]["OrganizationID"];

            return result;
        }

        public static void DeletePatient(long patientId)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("DELETE FROM Patient WHERE PatientID = @PatientId", conn);

            cmd.Parameters.AddWithValue("@PatientId", patientId);

            conn.Open();

            cmd.ExecuteNonQuery();

            conn.Close();
        }
    }
}
