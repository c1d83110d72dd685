/*
 * Stores one custom filter level per exam image row and gives static helpers to insert, look up,
 * change and delete those rows. Instance properties read columns from the DataRow that
 * TableRowBase provides for the id passed to the constructor. How a new key is obtained depends on
 * DataStore.DataProvider. MSSQL and PostgreSQL draw the key from a sequence before the insert.
 * VistaDB lets the table assign the key and reads it back in the same batch. Each static helper
 * gets and opens its own connection, so separate calls share no connection.
 */
using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ExamImageCustomFilterLevel : TableRowBase
    {
        /// <summary>
        /// The id is handed to TableRowBase, which the properties below depend on for their
        /// DataRow.
        /// </summary>
        public ExamImageCustomFilterLevel(long id)
            : base(id)
        {
        }

        public long ExamImageCustomFilterLevelId
        {
            get { return Id; }
        }

        public int OrganizationId
        {
            // Unboxing needs the column to hold exactly an int, so a DBNull or another integer
            // width throws InvalidCastException.
            get { return (int)DataRow["OrganizationID"]; }
        }

        public long LocationId
        {
            // Unboxing needs a boxed long here, unlike OrganizationId, which needs an int.
            get { return (long)DataRow["LocationID"]; }
        }

        public long ExamImageId
        {
            get { return (long)DataRow["ExamImageID"]; }
        }

        public int FilterLevel
        {
            get { return (int)DataRow["FilterLevel"]; }
        }

        /// <summary>
        /// Tells TableRowBase which table this row type belongs to.
        /// </summary>
        protected override string TableName
        {
            get { return "ExamImageCustomFilterLevel"; }
        }

        /// <summary>
        /// Tells TableRowBase which column holds the key that Id refers to.
        /// </summary>
        protected override string PrimaryKeyName
        {
            get { return "ExamImageCustomFilterLevelID"; }
        }

        /// <summary>
        /// Inserts a row and returns its key, whether that key came from a sequence or from the
        /// VistaDB identity column. No existing row for the same exam image is checked, so callers
        /// that want one row per image use DoesExamImageCustomFilterLevelExist first.
        /// </summary>
        public static long AddExamImageCustomFilterLevel(int organizationId, long locationId, long examImageId, int filterLevel)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand command;
                // Starts at -1, but every supported branch replaces it before the return, and the
                // default branch throws instead.
                var examImageCustomFilterLevelId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // The sequence value is fetched first so the key can be written explicitly
                        // in the INSERT and returned without a second lookup.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageCustomFilterLevel", conn);
                        examImageCustomFilterLevelId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)", conn);
                        command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_ExamImageCustomFilterLevel')", conn);
                        examImageCustomFilterLevelId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID, OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@ExamImageCustomFilterLevelId, @OrganizationId, @LocationId, @ExamImageId, @FilterLevel)", conn);
                        // Only the sequence-based providers bind the key parameter; the VistaDB
                        // statement has no such placeholder.
                        command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
                        break;
                    case DataProvider.VistaDB:
                        // The identity column fills the key, and the trailing SELECT @@IDENTITY
                        // makes the batch return it as a scalar.
                        command = GetCommand("INSERT INTO ExamImageCustomFilterLevel (OrganizationID, LocationID, ExamImageID, FilterLevel) VALUES (@OrganizationId, @LocationId, @ExamImageId, @FilterLevel); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        // An unknown provider fails here, before any statement runs.
                        throw new ArgumentOutOfRangeException();
                }

                // These four parameters appear in all three INSERT forms, so they are bound once
                // after the switch.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@FilterLevel", filterLevel);
                // Only the VistaDB batch returns a value. The other providers already hold the key
                // from the sequence, so a non-query is enough.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    examImageCustomFilterLevelId = Convert.ToInt64(command.ExecuteScalar());
                }
                command.Dispose();
                conn.Close();

                return examImageCustomFilterLevelId;
            }
        }

        /// <summary>
        /// Finds the key of a row for the given exam image. If several rows match, ExecuteScalar
        /// yields the first column of whichever row the database returns first.
        /// </summary>
        public static bool DoesExamImageCustomFilterLevelExist(long examImageId, out long examImageCustomFilterLevelId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("SELECT ExamImageCustomFilterLevelID from ExamImageCustomFilterLevel WHERE ExamImageID = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    var result = command.ExecuteScalar();
                    conn.Close();

                    // ExecuteScalar returns null when no row matches, which leads to false with -1
                    // in the out value.
                    if (result != null)
                    {
                        examImageCustomFilterLevelId = Convert.ToInt64(result);
                        return true;
                    }

                    examImageCustomFilterLevelId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Changes only FilterLevel and matches on the primary key. An unknown key updates nothing,
        /// and no error is raised because the affected-row count is ignored.
        /// </summary>
        public static void UpdateExamImageCustomFilterLevel(long examImageCustomFilterLevelId, int filterLevel)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImageCustomFilterLevel SET FilterLevel = @FilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);
                    command.Parameters.AddWithValue("@FilterLevel", filterLevel);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Matches on the primary key, so at most the one row with that key is removed; an unknown
        /// key deletes nothing without an error.
        /// </summary>
        public static void DeleteExamImageCustomFilterLevel(long examImageCustomFilterLevelId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("DELETE FROM ExamImageCustomFilterLevel WHERE ExamImageCustomFilterLevelID = @ExamImageCustomFilterLevelId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageCustomFilterLevelId", examImageCustomFilterLevelId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
