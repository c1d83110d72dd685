/*
 * Stores a grade and a comment per exam image row, with static helpers to insert, look up, update
 * and delete them. Properties read columns from the DataRow that TableRowBase supplies for the
 * constructor's id. The Grade enum is written as a short and read back through Convert.ToInt16.
 * The insert obtains its key from a sequence under MSSQL and PostgreSQL, and from the identity
 * column under VistaDB. Each helper opens its own connection.
 */
using System;
using System.Data.Common;

namespace GalneZo.Common.DataAccess
{
    public class ExamImageGrade : TableRowBase
    {
        public ExamImageGrade(long id)
            : base(id)
        {
        }

        public long ExamImageGradeId
        {
            get { return Id; }
        }

        public int OrganizationId
        {
            // Unboxing demands an exact int; a DBNull or another numeric type throws
            // InvalidCastException.
            get { return (int)DataRow["OrganizationID"]; }
        }

        public long LocationId
        {
            // Unboxing here demands a boxed long.
            get { return (long)DataRow["LocationID"]; }
        }

        public long ExamImageId
        {
            get { return (long)DataRow["ExamImageID"]; }
        }

        public Grade Grade
        {
            // Convert.ToInt16 accepts any numeric column type that fits in a short before the enum
            // cast. Values outside that range, or a DBNull, throw instead.
            get { return (Grade)Convert.ToInt16(DataRow["GradeID"]); }
        }

        public string Comment
        {
            // The string cast throws if the column holds DBNull rather than text.
            get { return (string)DataRow["Comment"]; }
        }

        protected override string TableName
        {
            // Table name handed to TableRowBase for this row type.
            get { return "ExamImageGrade"; }
        }

        protected override string PrimaryKeyName
        {
            // Key column that Id corresponds to in TableRowBase.
            get { return "ExamImageGradeID"; }
        }

        /// <summary>
        /// Inserts a grade row and returns its key. Nothing checks for an existing row for the
        /// image, so a second call for the same image adds another row.
        /// </summary>
        public static long AddExamImageGrade(int organizationId, long locationId, long examImageId, Grade grade, string comment)
        {
            using (var conn = GetConnection())
            {
                conn.Open();

                DbCommand command;
                // Every supported branch overwrites this -1; the default branch throws.
                var examImageGradeId = -1L;
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        // Reserving the key from the sequence first lets the INSERT write it
                        // explicitly and the method return it.
                        command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImageGrade", conn);
                        examImageGradeId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageGrade (ExamImageGradeID, OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@ExamImageGradeId, @OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment)", conn);
                        command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);
                        break;
                    case DataProvider.Postgresql:
                        command = GetCommand("SELECT nextval('seq_ExamImageGrade')", conn);
                        examImageGradeId = Convert.ToInt64(command.ExecuteScalar());
                        command.Dispose();
                        command = GetCommand("INSERT INTO ExamImageGrade (ExamImageGradeID, OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@ExamImageGradeId, @OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment)", conn);
                        command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);
                        break;
                    case DataProvider.VistaDB:
                        // VistaDB fills the key itself, and SELECT @@IDENTITY returns it from the
                        // same batch.
                        command = GetCommand("INSERT INTO ExamImageGrade (OrganizationID, LocationID, ExamImageID, GradeID, Comment) VALUES (@OrganizationId, @LocationId, @ExamImageId, @GradeId, @Comment); SELECT @@IDENTITY;", conn);
                        break;
                    default:
                        // An unrecognised provider throws before anything is written.
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are shared by all three INSERT forms, so they are bound after
                // the switch.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                // The enum is stored as a short, matching the Convert.ToInt16 read in Grade. For
                // example, a grade whose value is 3 is stored as 3.
                command.Parameters.AddWithValue("@GradeId", (short)grade);
                command.Parameters.AddWithValue("@Comment", comment);
                // Only the VistaDB batch returns the new key; the sequence-based providers already
                // hold it.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    examImageGradeId = Convert.ToInt64(command.ExecuteScalar());
                }
                command.Dispose();
                conn.Close();

                return examImageGradeId;
            }
        }

        /// <summary>
        /// Returns the key of a grade row for the image. With several matches, ExecuteScalar takes
        /// the first row the database returns.
        /// </summary>
        public static bool DoesExamImageGradeExist(long examImageId, out long examImageGradeId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("SELECT ExamImageGradeID from ExamImageGrade WHERE ExamImageID = @ExamImageId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageId", examImageId);

                    conn.Open();
                    var result = command.ExecuteScalar();
                    conn.Close();

                    // A null scalar means no row matched, so the out value becomes -1.
                    if (result != null)
                    {
                        examImageGradeId = Convert.ToInt64(result);
                        return true;
                    }

                    examImageGradeId = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Replaces both the grade and the comment of the row with that primary key. An unknown key
        /// changes nothing and raises no error.
        /// </summary>
        public static void UpdateExamImageGrade(long examImageGradeId, Grade grade, string comment)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("UPDATE ExamImageGrade SET GradeID = @GradeId, Comment = @Comment WHERE ExamImageGradeID = @ExamImageGradeId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);
                    command.Parameters.AddWithValue("@GradeId", (short)grade);
                    command.Parameters.AddWithValue("@Comment", comment);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Removes the row with that primary key, or nothing if the key is unknown.
        /// </summary>
        public static void DeleteExamImageGrade(long examImageGradeId)
        {
            using (var conn = GetConnection())
            {
                using (var command = GetCommand("DELETE FROM ExamImageGrade WHERE ExamImageGradeID = @ExamImageGradeId", conn))
                {
                    command.Parameters.AddWithValue("@ExamImageGradeId", examImageGradeId);

                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
    }
}
