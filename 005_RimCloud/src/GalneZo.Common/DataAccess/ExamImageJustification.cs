/*
 * Stores a free-text justification per exam image row. Its static helpers insert, test for, read,
 * update and delete these rows. Properties read columns from the DataRow that TableRowBase
 * supplies for the constructor's id. The insert gets its key from a sequence under MSSQL and
 * PostgreSQL, and from the identity column under VistaDB. Unlike the insert, which returns a key,
 * the update, read and delete helpers select rows by ExamImageID, so they act on every row for an
 * image at once. Each helper opens its own connection.
 */
using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ExamImageJustification : TableRowBase
    {
        public ExamImageJustification(long id)
            : base(id)
        {
        }

        public long ExamImageJustificationId
        {
            get { return Id; }
        }

        public int OrganizationId
        {
            // Unboxing requires an exact int; a DBNull or a different integer type throws.
            get { return (int)DataRow["OrganizationID"]; }
        }

        public long LocationId
        {
            // Unboxing requires a boxed long.
            get { return (long)DataRow["LocationID"]; }
        }

        public long ExamImageId
        {
            get { return (long)DataRow["ExamImageID"]; }
        }

        public string Justification
        {
            // The cast throws when the column is DBNull.
            get { return (string)DataRow["Justification"]; }
        }

        protected override string TableName
        {
            // Table name that TableRowBase uses for this type.
            get { return "ExamImageJustification"; }
        }

        protected override string PrimaryKeyName
        {
            // Key column that corresponds to Id.
            get { return "ExamImageJustificationID"; }
        }

        /// <summary>
        /// Inserts a justification row and returns its key. No check for an existing row for the
        /// same image is made, so callers test with DoesExamImageJustificationExist first if they
        /// want only one.
        /// </summary>
        public static long AddExamImageJustification(int organizationId, long locationId, long examImageId, string justification)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand command;
                // Every supported branch replaces this -1, and the default branch throws.
                var examImageJustificationId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // Fetching the next sequence value first lets the key be written
                        // explicitly and returned.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageJustification", conn);
                        examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageJustification (ExamImageJustificationId, OrganizationID, LocationID, ExamImageID, Justification) VALUES (@ExamImageJustificationId, @OrganizationId, @LocationId, @ExamImageId, @Justification)", conn);
                        command.Parameters.AddWithValue("@ExamImageJustificationId", examImageJustificationId);
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_ExamImageJustification')", conn);
                        examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageJustification (ExamImageJustificationId, OrganizationID, LocationID, ExamImageID, Justification) VALUES (@ExamImageJustificationId, @OrganizationId, @LocationId, @ExamImageId, @Justification)", conn);
                        command.Parameters.AddWithValue("@ExamImageJustificationId", examImageJustificationId);
                        break;
                    case DataProvider.VistaDB:
                        // VistaDB assigns the key, and the trailing SELECT @@IDENTITY returns it
                        // from the same batch.
                        command = GetCommand("INSERT INTO ExamImageJustification (OrganizationID, LocationID, ExamImageID, Justification) VALUES (@OrganizationId, @LocationId, @ExamImageId, @Justification); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        // An unknown provider throws before any write.
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are common to every INSERT form.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@Justification", justification);
                // Only the VistaDB batch yields the key as a scalar; the other providers already
                // have it.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    examImageJustificationId = Convert.ToInt64(command.ExecuteScalar());
                }
                command.Dispose();
                conn.Close();

                return examImageJustificationId;
            }
        }

        /// <summary>
        /// Counts matching rows instead of fetching a key. Any count above zero, for example 2 rows
        /// for one image, gives true.
        /// </summary>
        public static bool DoesExamImageJustificationExist(long examImageId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("SELECT COUNT(1) FROM ExamImageJustification WHERE ExamImageId = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    var count = Convert.ToInt32(command.ExecuteScalar());
                    conn.Close();

                    return count != 0;
                }
            }
        }

        /// <summary>
        /// Returns the key of a row for the image. If several rows match, the first row the
        /// database returns supplies the key.
        /// </summary>
        public static bool DoesExamImageJustificationExist(long examImageId, out long examImageJustificationId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("SELECT ExamImageJustificationID FROM ExamImageJustification WHERE ExamImageId = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    var result = command.ExecuteScalar();
                    conn.Close();

                    // ExecuteScalar gives null when no row exists, which leads to false and -1.
                    if (result != null)
                    {
                        examImageJustificationId = Convert.ToInt64(result);
                        return true;
                    }

                    examImageJustificationId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Matches on ExamImageID, not the primary key, so every justification row for the image
        /// receives the new text. An image with no row is left with none.
        /// </summary>
        public static void UpdateExamImageJustification(long examImageId, string justification)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImageJustification SET Justification = @Justification WHERE ExamImageID = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);
                    command.Parameters.AddWithValue("@Justification", justification);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the justification text for the image, taken from the first row if there are
        /// several.
        /// </summary>
        public static string GetExamImageJustification(long examImageId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("SELECT Justification FROM ExamImageJustification WHERE ExamImageID = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    // Convert.ToString turns both a missing row (null) and a DBNull into an empty
                    // string, so a caller cannot tell "no row" from "blank text".
                    // DoesExamImageJustificationExist answers that.
                    var justification = Convert.ToString(command.ExecuteScalar());
                    conn.Close();

                    return justification;
                }
            }
        }

        /// <summary>
        /// Deletes by ExamImageID, so all justification rows for that image are removed in one
        /// statement.
        /// </summary>
        public static void DeleteExamImageJustification(long examImageId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("DELETE FROM ExamImageJustification WHERE ExamImageID = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
