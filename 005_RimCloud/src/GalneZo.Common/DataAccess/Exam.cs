/*
 * Reads and writes rows of the Exam table. An instance wraps one loaded row, keyed by ExamID
 * through the base class, and exposes its columns as typed properties; the static methods run
 * standalone queries and updates against the same table. Each static method gets its own
 * connection, command or data adapter from inherited helpers, binds values as named parameters and
 * disposes of them through using blocks, so calls share no connection state. Reads either take a
 * scalar count or fill a DataSet and copy the ExamID column into an array. AddExam is the one
 * provider-aware path: it switches on the configured data provider to decide how the new exam key
 * is produced.
 */
namespace GalneZo.Common.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;

    /// <summary>
    /// This class maps to the Exam table in the exam database. Any changes to this class
    /// should also be replicated in the Web and CenterService applications.
    /// </summary>
    public class Exam : TableRowBase
    {
        #region Constructors/Destructors

        /// <summary>
        /// The id is handed to the base class, which uses it with TableName and PrimaryKeyName
        /// below to locate the row that backs every instance property.
        /// </summary>
        public Exam(long id)
            : base(id)
        { }

        #endregion

        #region Properties

        /// <summary>
        /// These two overrides tell the base class which table and key column to use when it loads
        /// this row, so they must match the column names used in the static queries.
        /// </summary>
        protected override string TableName { get { return "Exam"; } }
        protected override string PrimaryKeyName { get { return "ExamID"; } }

        public long ExamId { get { return this.Id; } }
        /// <summary>
        /// These properties cast the raw column value directly, so they expect the column to be
        /// non-null and stored with exactly the cast type; a DBNull or a different integer width
        /// would make the cast throw.
        /// </summary>
        public int OrganizationId { get { return (int)this.DataRow["OrganizationID"]; } }
        public long LocationId { get { return (long)this.DataRow["LocationID"]; } }
        public long OnlineUserId { get { return (long)this.DataRow["OnlineUserID"]; } }
        public long ProviderId { get { return (long)this.DataRow["ProviderID"]; } }
        public long PatientId { get { return (long)this.DataRow["PatientID"]; } }
        /// <summary>
        /// Convert.ToInt16 accepts whatever integer type the provider returns for the category
        /// column before the value is cast to the enum, so the enum's underlying values must match
        /// the stored numbers.
        /// </summary>
        public ExamCategory ExamCategory { get { return (ExamCategory)Convert.ToInt16(this.DataRow["ExamCategoryID"]); } }
        public Template Template { get { return (Template)Convert.ToInt16(this.DataRow["TemplateID"]); } }
        /// <summary>
        /// This is the nullable column, read through GetColumnData with null as its fallback
        /// instead of a direct cast, so a missing custom template surfaces as null rather than an
        /// exception.
        /// </summary>
        public long? CustomTemplateId { get { return this.GetColumnData<long?>("CustomTemplateID", null); } }
        public string Name { get { return (string)this.DataRow["Name"]; } }
        /// <summary>
        /// The procedure code is read with an empty-string fallback, so callers see "" where the
        /// other string properties would cast directly.
        /// </summary>
        public string ProcedureCode { get { return this.GetColumnData<string>("ProcedureCode", string.Empty); } }
        /// <summary>
        /// SpecifyKind only relabels the stored value as UTC and does not shift the clock time, so
        /// the column is assumed to already hold UTC; AddExam's server-side default for a missing
        /// date is GETUTCDATE() on SQL Server and VistaDB.
        /// </summary>
        public DateTime ExamDate { get { return DateTime.SpecifyKind((DateTime)this.DataRow["ExamDate"], DateTimeKind.Utc); } }
        public string Timezone { get { return (string)this.DataRow["Timezone"]; } }
        public bool IsDeleted { get { return (bool)this.DataRow["IsDeleted"]; } }
        #endregion

        #region Methods

        /// <summary>
        /// Attempts to determine if an exam record with the specified id
        /// exists in the exam database.
        /// </summary>
        /// <param name="examId">id of the exam in question.</param>
        /// <returns>True if a match is found.</returns>
        public static bool DoesExamExist(long examId)
        {
            // Runs a count filtered on the key; any nonzero result means the exam exists, so
            // duplicates would still read as true.
            bool doesExamExist;
            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand("SELECT COUNT(1) FROM Exam WHERE ExamID = @ExamId", connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);

                    connection.Open();
                    // ExecuteScalar returns an object whose integer type depends on the provider,
                    // so Convert.ToInt32 normalizes it before the comparison with zero.
                    doesExamExist = Convert.ToInt32(cmd.ExecuteScalar()) != 0;
                    connection.Close();
                }
            }

            return doesExamExist;
        }

        /// <summary>
        /// Determines if there are any exams in this database.
        /// </summary>
        public static bool DoExamsExist()
        {
            bool doExamsExist;
            using (var connection = GetConnection())
            {
                // Counts every row with no filter, including rows whose IsDeleted flag is set, so
                // a table that holds only deleted exams still reports true.
                using (var cmd = GetCommand("SELECT COUNT(*) FROM Exam", connection))
                {
                    connection.Open();
                    doExamsExist = Convert.ToInt32(cmd.ExecuteScalar()) != 0;
                    connection.Close();
                }
            }

            return doExamsExist;
        }

        public static IEnumerable<DataRow> GetPatientsWithExams()
        {
            // The inner join keeps only patients that have at least one Exam row and a matching
            // Patient row, and DISTINCT collapses a patient with several exams into one result
            // row.
            const string query =
                "SELECT DISTINCT Exam.PatientID, Patient.FirstName, Patient.LastName, Patient.DateOfBirth " +
                "FROM Exam " +
                "INNER JOIN Patient ON Exam.PatientID = Patient.PatientID";

            IEnumerable<DataRow> rows;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);
                        // The rows are exposed through a lazy Cast over the filled table's row
                        // collection, so enumeration happens after the method returns; each item
                        // carries PatientID, FirstName, LastName and DateOfBirth.
                        rows = dataSet.Tables[0].Rows.Cast<DataRow>();
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Retrieves all exam IDs associated with the specified patient
        /// </summary>
        public static long[] GetExamsByPatientId(long patientId)
        {
            // Unlike the overloads below, this query neither filters out deleted exams nor sorts,
            // so the returned ids come back in whatever order the database produces.
            const string query =
                "SELECT ExamID " +
                "FROM Exam " +
                "WHERE PatientID = @PatientId";

            long[] examIds;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        // The array is sized from the filled row count, so a patient with no exams
                        // yields an empty array rather than null.
                        examIds = new long[dataSet.Tables[0].Rows.Count];
                        for (var i = 0; i < examIds.Length; i++)
                        {
                            examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
                        }
                    }
                }
            }
            return examIds;
        }

        /// <summary>
        /// Returns one page of the patient's exam ids, newest first, with both date bounds
        /// inclusive; GetExamTotalByPatientId uses the same filter, so a caller can pair the two to
        /// work out how many pages exist.
        /// </summary>
        public static IEnumerable<long> GetExamDataByPatientId(
            long patientId,
            DateTime minimumDate,
            DateTime maximumDate,
            int? pageNumber,
            int? pageSize)
        {
            // OFFSET and FETCH require the ORDER BY clause, which also makes paging stable by exam
            // date.
            const string query =
                "SELECT ExamID FROM Exam " +
                "WHERE PatientID = @PatientId " +
                "AND ExamDate >= @MinimumDate " +
                "AND ExamDate <= @MaximumDate " +
                "ORDER BY ExamDate DESC " +
                "OFFSET @Offset ROWS " +
                "FETCH NEXT @Fetch ROWS ONLY";

            long[] examIds;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                    // The arithmetic on two nullable ints yields null if either is null, and the
                    // ?? then turns that into offset 0. For example, page 3 with size 20 gives (3
                    // - 1) * 20 = 40 rows skipped, while a null page number with size 20 starts at
                    // row 0.
                    adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize ?? 0);
                    // A null page size fetches up to int.MaxValue rows, which in practice returns
                    // every matching exam after the offset.
                    adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize ?? int.MaxValue);

                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        // The result is built as an array and returned through the
                        // IEnumerable<long> return type, so callers receive a fully materialized
                        // list, not a deferred query.
                        examIds = new long[dataSet.Tables[0].Rows.Count];
                        for (var i = 0; i < examIds.Length; i++)
                        {
                            examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
                        }
                    }
                }
            }
            return examIds;
        }

        /// <summary>
        /// Counts the same rows that GetExamDataByPatientId pages through, without an offset or
        /// limit, so the two must keep identical WHERE clauses for page counts to line up.
        /// </summary>
        public static int GetExamTotalByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate)
        {
            const string query =
                "SELECT COUNT(*) FROM Exam " +
                "WHERE PatientID = @PatientId " +
                "AND ExamDate >= @MinimumDate " +
                "AND ExamDate <= @MaximumDate";

            int examTotal;
            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@PatientId", patientId);
                    cmd.Parameters.AddWithValue("@MinimumDate", minimumDate);
                    cmd.Parameters.AddWithValue("@MaximumDate", maximumDate);

                    connection.Open();
                    examTotal = Convert.ToInt32(cmd.ExecuteScalar());
                    connection.Close();
                }
            }

            return examTotal;
        }

        /// <summary>
        /// Retrieves all non-hidden exam IDs associated with the specified patient.
        /// </summary>
        public static long[] GetNonHiddenExamsByPatientId(long patientId)
        {
            // Deleted (hidden) exams are excluded here by the IsDeleted filter, and the rest are
            // sorted newest first by exam date.
            const string query =
                "SELECT ExamID " +
                "FROM Exam " +
                "WHERE PatientID = @PatientId AND IsDeleted = 'false' " +
                "ORDER BY ExamDate DESC";

            long[] examIds;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        examIds = new long[dataSet.Tables[0].Rows.Count];
                        for (var i = 0; i < examIds.Length; i++)
                        {
                            examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
                        }
                    }
                }
            }

            return examIds;
        }

        /// <summary>
        /// Retrieves non-hidden exam IDs associated with the specified patient that are
        /// not of exam category Photo.
        /// </summary>
        public static long[] GetAttachableExamsByPatientId(long patientId)
        {
            // The inner join with ExamImage keeps only exams that have at least one image row, the
            // category and image-format lists decide which of those qualify, and DISTINCT removes
            // the duplicates the join creates when an exam has several images. ExamDate is
            // selected alongside ExamID because a DISTINCT query can only ORDER BY columns that
            // appear in its select list.
            const string query =
                "SELECT DISTINCT Exam.ExamID, ExamDate " +
                "FROM Exam " +
                "INNER JOIN ExamImage ON Exam.ExamID = ExamImage.ExamID " +
                "WHERE Exam.PatientID = @PatientId " +
                    "AND Exam.IsDeleted = 'false' " +
                    "AND (ExamCategoryID IN (2,3,4,5) OR ExamCategoryID IN (6,7) AND Image_FormatID IN (1,2)) " +
                "ORDER BY ExamDate DESC";

            long[] examIds;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        examIds = new long[dataSet.Tables[0].Rows.Count];
                        for (var i = 0; i < examIds.Length; i++)
                        {
                            // Only the ExamID column is copied out; the ExamDate column exists in
                            // the result only to drive the ordering.
                            examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
                        }
                    }
                }
            }

            return examIds;
        }

        public static void SetExamDate(long examId, DateTime examDate)
        {
            // The date is stored as passed; because the ExamDate property later labels whatever is
            // stored as UTC, callers are expected to supply a UTC value.
            const string query = "UPDATE Exam SET ExamDate = @ExamDate WHERE ExamID = @ExamId";

            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);
                    cmd.Parameters.AddWithValue("@ExamDate", examDate);

                    connection.Open();
                    // The affected-row count is discarded, so an unknown exam id updates nothing
                    // and returns without any signal.
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public static void SetExamName(long examId, string name)
        {
            // Overwrites the exam's display name; like the other setters, it reports nothing when
            // no row matches the id.
            const string query = "UPDATE Exam SET Name = @Name WHERE ExamID = @ExamId";

            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);
                    cmd.Parameters.AddWithValue("@Name", name);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public static void SetIsDeletedForExam(long examId, bool isDeleted)
        {
            // This setter is the soft-delete switch that the non-hidden queries above filter on;
            // DeleteExam is the call that actually removes the row.
            const string query = "UPDATE Exam SET IsDeleted = @IsDeleted WHERE ExamID = @ExamId";

            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);
                    cmd.Parameters.AddWithValue("@IsDeleted", isDeleted);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public static void SetPatientIdForExam(long examId, long patientId)
        {
            // Reassigns the exam to another patient, which moves it between the per-patient lists
            // returned by the query methods.
            const string query = "UPDATE Exam SET PatientID = @PatientId WHERE ExamID = @ExamId";

            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);
                    cmd.Parameters.AddWithValue("@PatientId", patientId);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Retrieves all non-hidden exam IDs associated with the specified patient and of the specified exam category.
        /// </summary>
        public static long[] GetExamsByPatientId(long patientId, ExamCategory examCategory)
        {
            // This overload adds a category filter to the non-deleted, newest-first query; the
            // enum is bound as a short, matching how AddExam stores the category.
            const string query =
                "SELECT ExamID " +
                "FROM Exam " +
                "WHERE PatientID = @PatientId AND ExamCategoryID = @ExamCategoryId AND IsDeleted = 'false' " +
                "ORDER BY ExamDate DESC";

            long[] examIds;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);

                        examIds = new long[dataSet.Tables[0].Rows.Count];
                        for (var i = 0; i < examIds.Length; i++)
                        {
                            examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
                        }
                    }
                }
            }

            return examIds;
        }

        /// <summary>
        /// Inserts a new row into the Exam table with the specified data
        /// and associates it with the specified patient.
        /// </summary>
        /// <returns>The new exam ID if one was created.</returns>
        public static long AddExam(
            int organizationId,
            long locationId,
            long onlineUserId,
            long providerId,
            long patientId,
            ExamCategory examCategory,
            string procedureCode,
            long? customTemplateId,
            Template template,
            string name,
            DateTime? examDate,
            string timezone)
        {
            // Creates the exam row and returns its new ExamID. The key comes from a database
            // sequence on SQL Server and PostgreSQL, or from the table's identity column on
            // VistaDB.
            long insertedId;

            using (var connection = GetConnection())
            {
                // The connection is opened before the switch because the SQL Server and PostgreSQL
                // paths run a sequence query and then the insert on the same open connection.
                connection.Open();

                DbCommand addExamCommand;
                // The initial -1 is always replaced before it is returned: the sequence read sets
                // it on two paths, the insert's scalar result sets it on the VistaDB path, and any
                // other provider throws.
                long identityValue = -1;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            // The next sequence value is fetched first so the insert can write it
                            // explicitly into ExamID and the method knows the key without reading
                            // it back afterward.
                            addExamCommand = GetCommand("SELECT NEXT VALUE FOR seq_Exam", connection);
                            identityValue = Convert.ToInt64(addExamCommand.ExecuteScalar());
                            addExamCommand.Dispose();

                            // When no date is supplied, the SQL text calls the server's UTC clock
                            // instead of referencing @ExamDate, which is why that parameter is
                            // bound later only when a date exists.
                            var examDateString = examDate != null ? "@ExamDate" : "GETUTCDATE()";
                            var commandText = "INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
                                    "VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateString + ", @Timezone)";
                            addExamCommand = GetCommand(commandText, connection);
                            addExamCommand.Parameters.AddWithValue("@ExamId", identityValue);
                        }
                        break;
                    case DataProvider.Postgresql:
                        {
                            addExamCommand = GetCommand("SELECT nextval('seq_Exam')", connection);
                            identityValue = Convert.ToInt64(addExamCommand.ExecuteScalar());
                            addExamCommand.Dispose();

                            // PostgreSQL uses now() as its server-side default in place of
                            // GETUTCDATE().
                            var examDateString = examDate != null ? "@ExamDate" : "now()";
                            var commandText = "INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
                                    "VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateString + ", @Timezone)";
                            addExamCommand = GetCommand(commandText, connection);
                            addExamCommand.Parameters.AddWithValue("@ExamId", identityValue);
                        }
                        break;
                    case DataProvider.VistaDB:
                        {
                            var examDateString = examDate != null ? "@ExamDate" : "GETUTCDATE()";
                            // This insert leaves out ExamID so the table assigns it, and the
                            // appended SELECT @@IDENTITY returns that generated value as the
                            // batch's scalar result.
                            var commandText = "INSERT INTO Exam (OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
                                    "VALUES (@OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateString + ", @Timezone); SELECT @@IDENTITY;";
                            addExamCommand = GetCommand(commandText, connection);
                        }
                        break;
                    default:
                        // Any provider outside these three fails here, before any parameters are
                        // bound or an insert is attempted.
                        throw new ArgumentOutOfRangeException();
                }
                // These parameters are common to all three insert statements and are bound after
                // the switch, so every branch's SQL must name them identically.
                addExamCommand.Parameters.AddWithValue("@OrganizationId", organizationId);
                addExamCommand.Parameters.AddWithValue("@LocationId", locationId);
                addExamCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                addExamCommand.Parameters.AddWithValue("@ProviderId", providerId);
                addExamCommand.Parameters.AddWithValue("@PatientId", patientId);
                // The enums are bound as short values, mirroring the Convert.ToInt16 reads in the
                // ExamCategory and Template properties.
                addExamCommand.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
                addExamCommand.Parameters.AddWithValue("@TemplateId", (short)template);
                // A null custom template id is bound as DBNull.Value so the column receives SQL
                // NULL; the object cast lets the ?? operator combine the two types.
                addExamCommand.Parameters.AddWithValue("@CustomTemplateId", (object)customTemplateId ?? DBNull.Value);
                addExamCommand.Parameters.AddWithValue("@Name", name);
                // A null procedure code is stored as NULL, which the ProcedureCode property then
                // reads back as an empty string.
                addExamCommand.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
                // The date parameter is added only when the SQL text references @ExamDate, keeping
                // the parameter list in step with the placeholder chosen earlier.
                if (examDate != null)
                {
                    addExamCommand.Parameters.AddWithValue("@ExamDate", examDate.Value);
                }
                addExamCommand.Parameters.AddWithValue("@Timezone", timezone);

                // The sequence-based providers already know the id, so they just execute the
                // insert; VistaDB has to read the scalar that its trailing SELECT @@IDENTITY
                // returns.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    addExamCommand.ExecuteNonQuery();
                }
                else
                {
                    identityValue = Convert.ToInt64(addExamCommand.ExecuteScalar());
                }
                addExamCommand.Dispose();

                connection.Close();
                insertedId = identityValue;
            }

            return insertedId;
        }

        public static int GetOrganizationIdForExam(long examId)
        {
            const string query =
                "SELECT OrganizationID " +
                "FROM Exam " +
                "WHERE ExamID = @ExamId";

            int organizationId;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);
                        // The first row is indexed directly, so an exam id with no matching row
                        // makes the row indexer throw instead of returning a default value.
                        organizationId = (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
                    }
                }
            }

            return organizationId;
        }

        public static long GetPatientIdForExam(long examId)
        {
            const string query =
                "SELECT PatientID " +
                "FROM Exam " +
                "WHERE ExamID = @ExamId";

            long patientId;
            using (var connection = GetConnection())
            {
                using (var adapter = GetDataAdapter(query, connection))
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);
                    using (var dataSet = new DataSet())
                    {
                        adapter.Fill(dataSet);
                        // As with the organization lookup, an unknown exam id causes the first-row
                        // index to throw.
                        patientId = (long)dataSet.Tables[0].Rows[0]["PatientID"];
                    }
                }
            }

            return patientId;
        }

        public static void DeleteExam(long examId)
        {
            // A hard delete that removes the row itself, unlike SetIsDeletedForExam, which only
            // sets the flag the queries above filter on.
            const string query = "DELETE FROM Exam WHERE ExamID = @ExamId";

            using (var connection = GetConnection())
            {
                using (var cmd = GetCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@ExamId", examId);

                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        public bool GetLegacyIsHiddenValue()
        {
            // Reads the IsHidden column from the loaded row; it is a separate column from
            // IsDeleted and is cast directly, so it must be present and non-null in the row.
            return (bool)this.DataRow["IsHidden"];
        }

        #endregion

    }
}
