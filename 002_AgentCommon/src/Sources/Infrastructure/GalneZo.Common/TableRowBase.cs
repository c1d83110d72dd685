using System;
using System.Data;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public abstract class TableRowBase
    {
        protected DataRow DataRow;
        protected abstract string TableName { get; }
        protected abstract string PrimaryKeyName { get; }

        protected long Id { get; }

        protected TableRowBase(long id)
        {
            Id = id;
            GetAllRowData();
        }

        protected static DataStore.LockedConnection GetConnection()
        {
            return DataStore.GetConnection();
        }

        protected static DbCommand GetCommand(string cmdText, DataStore.LockedConnection connection)
        {
            return DataStore.GetCommand(cmdText, connection);
        }

        protected static DbDataAdapter GetDataAdapter(string selectCommandText, DataStore.LockedConnection selectConnection)
        {
            return DataStore.GetDataAdapter(selectCommandText, selectConnection);
        }

        protected T GetColumnData<T>(string columnName, T valueIfDbNull)
        {
            return DataStore.GetColumnData(DataRow, columnName, valueIfDbNull);
        }

        protected void SetColumnData(string columnName, object data)
        {
            if (data == null)
                data = DBNull.Value;
            if (data is DateTime)
            {
                var dt = (DateTime) data;
                if (dt < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                    dt = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
                if (dt > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                    dt = System.Data.SqlTypes.SqlDateTime.MaxValue.Value;
                data = dt;
            }
            using (DataStore.LockedConnection conn = GetConnection())
            using (DbCommand cmd = GetCommand("UPDATE " + TableName + " SET " + columnName + " = @Data WHERE " + PrimaryKeyName + " = @id", conn))
            {
                cmd.Parameters.AddWithValue("@Data", data);
                cmd.Parameters.AddWithValue("@id", Id);
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            DataRow[columnName] = data;
        }
        
        private void GetAllRowData()
        {
            using (DataStore.LockedConnection conn = GetConnection())
            using (DbDataAdapter adapter = GetDataAdapter("SELECT * FROM " + TableName + " WHERE " + PrimaryKeyName + " = @id", conn))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@id", Id);
                using (DataSet set = new DataSet())
                {
                    adapter.Fill(set);
                    DataRow = set.Tables[0].Rows[0];
                }
            }
        }
    }
}
