using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ExamImageCustomFilterLevel : TableRowBase
    {
        public ExamImageCustomFilterLevel(long id) : base(id) { }
        
        public long ExamImageCustomFilterLevelId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];
        public long LocationId => (long) DataRow["LocationID"];
        public long ExamImageId => (long)DataRow["ExamImageID"];
        public int FilterLevel => (int) DataRow["FilterLevel"];
        protected override string TableName => "ExamImageCustomFilterLevel";
        protected override string PrimaryKeyName => "ExamImageCustomFilterLevelID";

        public static long AddExamImageCustomFilterLevel(int organizationId, long locationId, long examImageId,
            int filterLevel)
        {
            using var conn = GetConnection();
            conn.Open();

            DbCommand cmd;

            long newId = -1;

            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                    cmd = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageCustomFilterLevel", conn);

                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)",
                        conn);
                    cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", newId);
                    break;
                case DataProvider.Postgresql:
                    cmd = GetCommand("SELECT nextval('seq_ExamImageCustomFilterLevel')", conn);

                    newId = Convert.ToInt64(cmd.ExecuteScalar());
                    cmd.Dispose();

                    cmd = GetCommand(
                        "INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)",
                        conn);
                    cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", newId);
                    break;
                case DataProvider.VistaDB:
                    cmd = GetCommand(
                        "INSERT INTO ExamImageCustomFilterLevel (OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@OrganizationId, @LocationId, @ExamImageId, @FilterLevel); SELECT @@IDENTITY;",
                        conn);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
            cmd.Parameters.AddWithValue("@LocationId", locationId);
            cmd.Parameters.AddWithValue("@ExamImageId", examImageId);
            cmd.Parameters.AddWithValue("@FilterLevel", filterLevel);

            if (DataStore.DataProvider != DataProvider.VistaDB)
                cmd.ExecuteNonQuery();
            else
                newId = Convert.ToInt64(cmd.ExecuteScalar());

            cmd.Dispose();
            conn.Close();

            return newId;
        }

        public static bool DoesExamImageCustomFilterLevelExist(long examImageId, out long examImageCustomFilterLevelId)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("SELECT ExamImageCustomFilterLevelID from ExamImageCustomFilterLevel WHERE ExamImageID = @ExamImageId", conn);
            cmd.Parameters.AddWithValue("@ExamImageId", examImageId);

            conn.Open();

            var result = cmd.ExecuteScalar();

            conn.Close();

            if (result != null)
            {
                examImageCustomFilterLevelId = Convert.ToInt64(result);
                return true;
            }

            examImageCustomFilterLevelId = -1;
            return false;
        }

        public static void UpdateExamImageCustomFilterLevel(long examImageCustomFilterLevelId, int filterLevel)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("UPDATE ExamImageCustomFilterLevel SET FilterLevel = @FilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", conn);
            cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
            cmd.Parameters.AddWithValue("@FilterLevel", filterLevel);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        public static void DeleteExamImageCustomFilterLevel(long examImageCustomFilterLevelId)
        {
            using DataStore.LockedConnection conn = GetConnection();
            using DbCommand cmd = GetCommand("DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", conn);
            cmd.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }
    }
}
