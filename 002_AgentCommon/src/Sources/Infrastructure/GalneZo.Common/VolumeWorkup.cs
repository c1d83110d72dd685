using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class VolumeWorkup : TableRowBase
    {
        public VolumeWorkup(long id) : base(id)
        {
        }

        public long VolumeWorkupId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];
        public long LocationId => (long)DataRow["LocationID"];
        public long ExamImageId => (long)DataRow["ExamImageID"];
        public string Name => (string)DataRow["Name"];
        public string Workup => (string)DataRow["Workup"];

        protected override string TableName => "VolumeWorkup";
        protected override string PrimaryKeyName => "VolumeWorkupID";

        public static long AddVolumeWorkup(int organizationId, long locationId, long examImageId, string name, string workup)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            {
                conn.Open();

                DbCommand cmd;

                long volumeWorkupId = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        cmd = GetCommand("SELECT NEXT VALUE FOR seq_VolumeWorkup", conn);
                        volumeWorkupId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        cmd = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", conn);
                        cmd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                        break;
                    case DataProvider.Postgresql:
                        cmd = GetCommand("SELECT nextval('seq_VolumeWorkup')", conn);
                        volumeWorkupId = Convert.ToInt64(cmd.ExecuteScalar());
                        cmd.Dispose();
                        cmd = GetCommand("INSERT INTO VolumeWorkup (VolumeWorkupID, OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@VolumeWorkupId, @OrganizationId, @LocationId, @ExamImageId, @Name, @Workup)", conn);
                        cmd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                        break;
                    case DataProvider.VistaDB:
                        cmd = GetCommand("INSERT INTO VolumeWorkup (OrganizationID, LocationID, ExamImageID, Name, Workup) VALUES (@OrganizationId, @LocationId, @ExamImageId, @Name, @Workup); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                cmd.Parameters.AddWithValue("@OrganizationId", organizationId);
                cmd.Parameters.AddWithValue("@LocationId", locationId);
                cmd.Parameters.AddWithValue("@ExamImageId", examImageId);
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@Workup", (object)workup ?? DBNull.Value);


                if (DataStore.DataProvider != DataProvider.VistaDB)
                    cmd.ExecuteNonQuery();
                else
                    volumeWorkupId = Convert.ToInt64(cmd.ExecuteScalar());

                cmd.Dispose();

                conn.Close();

                return volumeWorkupId;
            }
        }

        public static IEnumerable<long> GetVolumeWorkupsByExamImageId(long examImageId)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT VolumeWorkupID from VolumeWorkup WHERE ExamImageID = @ExamImageId", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);
                using (var set = new DataSet())
                {
                    adapter.Fill(set);
                    var ids = new long[set.Tables[0].Rows.Count];
                    for (int i = 0; i < ids.Length; ++i)
                        ids[i] = (long)set.Tables[0].Rows[i]["VolumeWorkupID"];
                    return ids;
                }
            }
        }

        public static int GetOrganizationIdForVolumeWorkups(long volumeWorkupId)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (var adapter = GetDataAdapter("SELECT OrganizationID FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupID", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@VolumeWorkupID", volumeWorkupId);
                using (var set = new DataSet())
                {
                    adapter.Fill(set);
                    return (int) set.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        public static void SetVolumeWorkup(long volumeWorkupId, string name, string workup)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (var cmd = GetCommand("UPDATE VolumeWorkup SET Name = @Name, Workup = @Workup WHERE VolumeWorkupID = @VolumeWorkupId", conn))
            {
                cmd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@Workup", workup);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        public static void DeleteVolumeWorkup(long volumeWorkupId)
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (var cmd = GetCommand("DELETE FROM VolumeWorkup WHERE VolumeWorkupID = @VolumeWorkupId", conn))
            {
                cmd.Parameters.AddWithValue("@VolumeWorkupId", volumeWorkupId);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }
    }
}
