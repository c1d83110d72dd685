/*
 * Reads and writes rows of the ExamImage table in three ways: an instance wraps one row and turns
 * its columns into typed properties, while the static methods run their own ADO.NET commands. The
 * list queries return arrays of ExamImageID values, which are the ids the constructor accepts, or
 * paged DataRow sets for reports. Every static method opens and disposes its own connection, so
 * the calls share no state. They share two row flags: IsDeleted, which most list queries filter
 * on, and IsHidden, which some do. Inserts and a few lookups branch on DataStore.DataProvider,
 * because MSSQL, PostgreSQL and VistaDB differ in how ids, dates and row limits are written.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;

namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Each instance stands for one ExamImage row, reached through the DataRow member of
    /// TableRowBase. Every property getter reads its column again and converts it on each access.
    /// The static members never use an instance; each takes plain ids and talks to the database
    /// directly.
    /// </summary>
    public class ExamImage : TableRowBase
    {
        /// <summary>
        /// The id given here is the ExamImageID value. The ExamImageId property returns it as Id
        /// through the base class, so it can be read without touching DataRow.
        /// </summary>
        public ExamImage(long id)
            : base(id) {}

        public long ExamImageId { get { return Id; } }
        /// <summary>
        /// These getters unbox the column directly, so the stored type must match exactly. An int
        /// column is needed for OrganizationID, and bigint columns are needed for the long ids. A
        /// DBNull value makes the unbox throw InvalidCastException, so these columns are expected
        /// to be non-null.
        /// </summary>
        public int OrganizationId { get { return (int)DataRow["OrganizationID"]; } }
        public long LocationId { get { return (long)DataRow["LocationID"]; } }
        public long OnlineUserId { get { return (long)DataRow["OnlineUserID"]; } }
        public long PatientId { get { return (long)DataRow["PatientID"]; } }
        public long ExamId { get { return (long)DataRow["ExamID"]; } }
        /// <summary>
        /// The enum getters go through Convert.ToInt16 instead of a direct cast, so the column can
        /// come back as any integral type whose value fits a short. C# allows any short to be cast
        /// to these enums. A stored value with no matching member therefore still comes back as
        /// that number instead of throwing.
        /// </summary>
        public ImageCategory ImageCategory { get { return (ImageCategory)Convert.ToInt16(DataRow["ImageCategoryID"]); } }
        public AcquisitionDevice AcquisitionDevice { get { return (AcquisitionDevice)Convert.ToInt16(DataRow["AcquisitionDeviceID"]); } }
        public Rotation Rotation { get { return (Rotation)Convert.ToInt16(DataRow["RotationID"]); } }
        public Format ImageFormat { get { return (Format)Convert.ToInt16(DataRow["Image_FormatID"]); } }
        public Format ThumbnailFormat { get { return (Format)Convert.ToInt16(DataRow["Thumbnail_FormatID"]); } }
        public Filter Filter { get { return (Filter)Convert.ToInt16(DataRow["FilterID"]); } }
        /// <summary>
        /// SpecifyKind only relabels the value and does not shift the clock. A stored 10:30 comes
        /// back as 10:30 UTC, which matches the GETUTCDATE() default used by the MSSQL and VistaDB
        /// inserts below.
        /// </summary>
        public DateTime AcquisitionDate { get { return DateTime.SpecifyKind((DateTime)DataRow["AcquisitionDate"], DateTimeKind.Utc); } }
        public string Timezone { get { return (string)DataRow["Timezone"]; } }
        /// <summary>
        /// The stored value is one string. The LIKE patterns further down show its layout: tooth
        /// numbers separated by commas, with no spaces. FromStringToIntArray turns it back into
        /// numbers on every read.
        /// </summary>
        public int[] ToothNumbers { get { return ((string)DataRow["ToothNumbers"]).FromStringToIntArray(); } }
        public string AcquisitionDeviceAttributes { get { return (string)DataRow["AcquisitionDeviceAttributes"]; } }
        public string ImagePath { get { return (string)DataRow["ImagePath"]; } }
        public int ImageWidth { get { return (int)DataRow["ImageWidth"]; } }
        public int ImageHeight { get { return (int)DataRow["ImageHeight"]; } }
        public string ImageHash { get { return (string)DataRow["ImageHash"]; } }
        public string ThumbnailPath { get { return (string)DataRow["ThumbnailPath"]; } }
        public int ThumbnailWidth { get { return (int)DataRow["ThumbnailWidth"]; } }
        public int ThumbnailHeight { get { return (int)DataRow["ThumbnailHeight"]; } }

        /// <summary>
        /// Unlike the non-null columns above, TemplateIndex is read through GetColumnData with null
        /// as the second argument. Among the shown methods, only AddTemplateExamImage,
        /// SetTemplateIndexForExamImage and SetTemplateIndexTransformation write this column.
        /// </summary>
        public int? TemplateIndex { get { return GetColumnData<int?>("TemplateIndex", null); } }

        public bool IsGrayscale { get { return (bool)DataRow["IsGrayscale"]; } }
        
        public bool IsFlipped { get { return (bool)DataRow["IsFlipped"]; } }
        public bool IsMirrored { get { return (bool)DataRow["IsMirrored"]; } }
        /// <summary>
        /// The short getters unbox directly, so AdditionalRotation, BlackLevel and WhiteLevel need
        /// smallint-typed columns. SetFlipMirrorAdditionalRotationInvertForExamImage and
        /// SetBlackWhiteLevels write them as short.
        /// </summary>
        public short AdditionalRotation { get { return (short)DataRow["AdditionalRotation"]; } }
        public bool IsInverted { get { return (bool)DataRow["IsInverted"]; } }
        /// <summary>
        /// Gamma unboxes to double, so the column must come back as a double-precision float.
        /// SetGammaContrastForExamImage writes Gamma and Contrast together.
        /// </summary>
        public double Gamma { get { return (double)DataRow["Gamma"]; } }
        public int Contrast { get { return (int)DataRow["Contrast"]; } }
        public short BlackLevel { get { return (short)DataRow["BlackLevel"]; } }
        public short WhiteLevel { get { return (short)DataRow["WhiteLevel"]; } }
        /// <summary>
        /// Annotations, CalibrationLine, Measurements and AnalysisId are read through GetColumnData
        /// with String.Empty as the second argument. The setters below write SQL NULL into the
        /// first three when given a null string.
        /// </summary>
        public string Annotations { get { return GetColumnData("Annotations", String.Empty); } }
        public string CalibrationLine { get { return GetColumnData("CalibrationLine", String.Empty); } }
        /// <summary>
        /// Both calibration numbers are nullable here. The only shown writer,
        /// SetCalibrationForExamImage, always sets them together with CalibrationLine.
        /// </summary>
        public double? CalibrationValue { get { return GetColumnData<double?>("CalibrationValue", null); } }
        public double? CalibratedPixelSize { get { return GetColumnData<double?>("CalibratedPixelSize", null); } }
        public string Measurements { get { return GetColumnData("Measurements", String.Empty); } }
        /// <summary>
        /// IsHidden and IsDeleted are the flags that the list and count queries filter on. Flipping
        /// one with SetIsHiddenForExamImage or SetIsDeletedForExamImage moves the image between
        /// those result sets without removing the row.
        /// </summary>
        public bool IsHidden { get { return (bool)DataRow["IsHidden"]; } }
        public bool IsDeleted { get { return (bool)DataRow["IsDeleted"]; } }
        public string AnalysisId { get { return GetColumnData("AnalysisID", String.Empty); } }

        /// <summary>
        /// These overrides give TableRowBase the table and key column names. They must name the
        /// same table and key column that every query below uses.
        /// </summary>
        protected override string TableName { get { return "ExamImage"; } }
        protected override string PrimaryKeyName { get { return "ExamImageID"; } }
        
        /// <summary>
        /// Returns the stored ImagePath for one image, or String.Empty when no row has that id.
        /// </summary>
        public static string GetExamImagePathByExamImageId(long examImageId)
        {
            // Starts as String.Empty so that a missing row needs no separate branch and still
            // returns a usable string.
            var examImagePath = String.Empty;

            using (var connection = DataStore.GetConnection())
            using (var command = DataStore.GetCommand("SELECT ImagePath " +
                                                      "FROM ExamImage " +
                                                      "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);

                connection.Open();
                // ExecuteScalar returns null when the query yields no row. That is the case the
                // null check below handles.
                var result = command.ExecuteScalar();
                connection.Close();

                // If the row exists but ImagePath is NULL, the result is DBNull.Value, and
                // Convert.ToString turns that into String.Empty as well.
                if (result != null) 
                    examImagePath = Convert.ToString(result);
            }

            return examImagePath;
        }

        /// <summary>
        /// Returns the PatientID of one image. Unlike the path lookup above, this method has no
        /// default.
        /// </summary>
        public static long GetExamImagePatientIdByExamImageId(long examImageId)
        {
            using (var connection = DataStore.GetConnection())
            using (var command = DataStore.GetCommand("SELECT PatientId " +
                                                      "FROM ExamImage " +
                                                      "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);

                connection.Open();
                var value = command.ExecuteScalar();
                connection.Close();

                // The row must exist. With no row, ExecuteScalar returns null and unboxing null to
                // long throws instead of returning a value.
                return (long)value;
            }
        }

        /// <summary>
        /// Lists every image of an exam, oldest acquisition first, with no check on IsHidden or
        /// IsDeleted.
        /// </summary>
        public static long[] GetExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId " +
                                                "ORDER BY AcquisitionDate ASC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    // DbDataAdapter.Fill opens a closed connection itself and closes it again
                    // afterwards, which is why the adapter methods never call Open or Close.
                    adapter.Fill(dataset);

                    // The array is sized from the row count, so an exam with no images gives an
                    // empty array, not null.
                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Lists the hidden images of an exam that are not deleted, oldest first. The declared type
        /// is IEnumerable, but the object returned is a long array.
        /// </summary>
        public static IEnumerable<long> GetHiddenExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId " +
                                                "AND IsHidden = 'true' " +
                                                "AND IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate ASC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Lists deleted images whether or not they are also hidden, because only IsDeleted is
        /// tested.
        /// </summary>
        public static long[] GetDeletedExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId " +
                                                "AND IsDeleted = 'true' " +
                                                "ORDER BY AcquisitionDate ASC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }
        
        /// <summary>
        /// Lists the images of an exam that are neither hidden nor deleted, oldest first.
        /// GetNonHiddenNonDeletedExamImageCountForExam counts the same set.
        /// </summary>
        public static IEnumerable<long> GetNonHiddenNonDeletedExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId " +
                                                "AND IsHidden = 'false' " +
                                                "AND IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate ASC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Lists the images of an exam that are not deleted, including hidden ones.
        /// GetNonDeletedExamImageCountForExam counts the same set.
        /// </summary>
        public static IEnumerable<long> GetNonDeletedExamImagesByExamId(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId " +
                                                "AND IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate ASC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Returns a patient's non-deleted images from non-deleted exams, newest first. An image
        /// qualifies if it is in one of the listed categories with no teeth recorded, or if its
        /// ToothNumbers mentions any of the given teeth.
        /// </summary>
        public static long[] GetPeekExamImagesForPatient(int[] toothNumbers, long patientId)
        {
            // The tooth clause is built as text. Each number is a C# int, so only digits and a
            // possible minus sign are written into the SQL.
            var toothNumberParameters = "";

            foreach (var toothNumber in toothNumbers)
            {
                // A separator is added before every group except the first. For {8, 9} this gives
                // "(…8…) OR (…9…)".
                if (!String.IsNullOrEmpty(toothNumberParameters)) toothNumberParameters += " OR ";
                // The four patterns match one tooth as a whole item in the comma list: the only
                // item, the first, a middle one, or the last. For tooth 1 they match "1", "1,14",
                // "3,1,7" and "14,1", but not "11" or "14,11". A plain '%1%' would match those
                // too.
                toothNumberParameters += "(ToothNumbers = '" + toothNumber + "' OR ToothNumbers LIKE '" + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + "')";
            }

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "INNER JOIN Exam " +
                                                "ON ExamImage.ExamID = Exam.ExamID " +
                                                "WHERE ExamImage.PatientID = @PatientID " +
                                                "AND ExamImage.IsDeleted = 'false' " +
                                                "AND ((ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '')" + (toothNumbers.Length > 0 ? " OR " + toothNumberParameters : "") + ") " +
                                                "AND Exam.IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                // Only the patient id is a bound parameter here. The tooth numbers are already
                // part of the SQL text built above.
                adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }
        
        /// <summary>
        /// The inner join drops any image whose ExamID has no Exam row. Both the image and its exam
        /// must have IsDeleted false, and the newest images come first.
        /// </summary>
        public static long[] GetNonDeletedExamImagesByPatientId(long patientId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "INNER JOIN Exam " +
                                                "ON ExamImage.ExamID = Exam.ExamID " +
                                                "WHERE ExamImage.PatientID = @PatientId " +
                                                "AND Exam.IsDeleted = 'false' " +
                                                "AND ExamImage.IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Lists every image row of the patient, including deleted images and images of deleted
        /// exams. There is no join to Exam.
        /// </summary>
        public static long[] GetImagesByPatientId(long patientId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamImage.PatientID = @PatientId " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Uses the same filter as GetImagesByPatientId, so at the same moment the count equals the
        /// length of that array.
        /// </summary>
        public static int GetImagesCountByPatientId(long patientId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT COUNT(*) " +
                                            "FROM ExamImage " +
                                            "WHERE PatientID = @PatientId", connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);

                connection.Open();
                // Convert.ToInt32 accepts either integer width that COUNT(*) can return: int on
                // SQL Server and bigint on PostgreSQL. A direct unbox would fail for one of them.
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();

                return result;
            }
        }

        /// <summary>
        /// Its filter and order are the same as GetNonDeletedExamImagesByPatientId, so both return
        /// the same ids in the same order.
        /// </summary>
        public static long[] GetDashboardAllImagesForPatient(long patientId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "INNER JOIN Exam " +
                                                "ON ExamImage.ExamID = Exam.ExamID " +
                                                "WHERE ExamImage.PatientID = @PatientID " +
                                                "AND ExamImage.IsDeleted = 'false' " +
                                                "AND Exam.IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }
        
        /// <summary>
        /// Returns the same set as GetDashboardAllImagesForPatient, limited to images acquired on
        /// the current day. How "today" is tested depends on the provider.
        /// </summary>
        public static IEnumerable<long> GetDashboardTodayImagesForPatient(long patientId)
        {
            string query;

            // Only the SQL text differs between providers. Any other provider value falls to the
            // default branch and throws before a connection is opened.
            switch (DataStore.DataProvider)
            {
                case DataProvider.MSSQL:
                case DataProvider.VistaDB:
                    {
                        // Year, month and day are compared separately against GETUTCDATE(). This
                        // keeps the rows whose stored acquisition date falls on the current UTC
                        // calendar date, whatever its time of day.
                        query = "SELECT ExamImageID " +
                                "FROM ExamImage " +
                                "INNER JOIN Exam " +
                                "ON ExamImage.ExamID = Exam.ExamID " +
                                "WHERE ExamImage.PatientID = @PatientID " +
                                "AND ExamImage.IsDeleted = 'false' " +
                                "AND YEAR(AcquisitionDate) = YEAR(GETUTCDATE()) " +
                                "AND MONTH(AcquisitionDate) = MONTH(GETUTCDATE()) " +
                                "AND DAY(AcquisitionDate) = DAY(GETUTCDATE()) " +
                                "AND Exam.IsDeleted = 'false' " +
                                "ORDER BY AcquisitionDate DESC";
                    }
                    break;

                case DataProvider.Postgresql:
                    // PostgreSQL uses a half-open range from current_date up to, but not
                    // including, the next day. current_date follows the session time zone.
                    query = "SELECT ExamImageID " +
                            "FROM ExamImage " +
                            "INNER JOIN Exam " +
                            "ON ExamImage.ExamID = Exam.ExamID " +
                            "WHERE ExamImage.PatientID = @PatientID " +
                            "AND ExamImage.IsDeleted = 'false' " +
                            "AND AcquisitionDate >= current_date " +
                            "AND AcquisitionDate < current_date + interval '1 day' " +
                            "AND Exam.IsDeleted = 'false' " +
                            "ORDER BY AcquisitionDate DESC";

                    break;

                default:
                    // ArgumentOutOfRangeException is thrown without a message for any provider not
                    // handled above.
                    throw new ArgumentOutOfRangeException();
            }

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(query, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Returns only the category branch of the GetPeekExamImagesForPatient filter: images in
        /// the listed categories with an empty ToothNumbers, newest first.
        /// </summary>
        public static IEnumerable<long> GetDashboardMouthRelatedImagesForPatient(long patientId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "INNER JOIN Exam " +
                                                "ON ExamImage.ExamID = Exam.ExamID " +
                                                "WHERE ExamImage.PatientID = @PatientID " +
                                                "AND ExamImage.IsDeleted = 'false' " +
                                                "AND (ImageCategoryID IN (3,4,5,6,8) AND ToothNumbers = '') " +
                                                "AND Exam.IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }
        
        /// <summary>
        /// Returns only the tooth branch of the GetPeekExamImagesForPatient filter. It uses the
        /// same four LIKE patterns per tooth, so tooth 1 still does not match "11".
        /// </summary>
        public static IEnumerable<long> GetDashboardTeethRelatedImagesForPatient(long patientId, int[] toothNumbers)
        {
            var toothNumberParameters = "";

            foreach (var toothNumber in toothNumbers)
            {
                if (!String.IsNullOrEmpty(toothNumberParameters)) toothNumberParameters += " OR ";
                toothNumberParameters += "(ToothNumbers = '" + toothNumber + "' OR ToothNumbers LIKE '" + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + ",%' OR ToothNumbers LIKE '%," + toothNumber + "')";
            }

            // With no teeth the built clause is empty, and "AND ()" would not parse. The method
            // therefore returns an empty array before any connection is made.
            if (toothNumbers.Length == 0)
                return new long[0];

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ExamImageID " +
                                                "FROM ExamImage " +
                                                "INNER JOIN Exam " +
                                                "ON ExamImage.ExamID = Exam.ExamID " +
                                                "WHERE ExamImage.PatientID = @PatientID " +
                                                "AND ExamImage.IsDeleted = 'false' " +
                                                "AND (" + toothNumberParameters + ") " +
                                                "AND Exam.IsDeleted = 'false' " +
                                                "ORDER BY AcquisitionDate DESC", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientID", patientId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Builds one query from optional filters. Each nullable argument that has a value adds a
        /// join or a condition, and later a parameter with the same name. A null argument drops
        /// both. The two blocks must stay in step, because a placeholder with no bound parameter
        /// fails when executed.
        /// </summary>
        public static IEnumerable<long> GetImageIdsByLocationId(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification, DateTime minimumDate, DateTime maximumDate)
        {
            // This query has no ORDER BY, so the database decides the order of the returned ids.
            var examImageIdByLocationIdQuery = "SELECT ExamImage.ExamImageID " +
                                               "FROM ExamImage " +
                                               "INNER JOIN Exam " +
                                               "ON ExamImage.ExamID = Exam.ExamID ";

            // The ExternalProvider join is added only when filtering by provider. Being an inner
            // join, it also drops exams whose provider has no ExternalProvider row.
            if (providerId.HasValue)
            {
                examImageIdByLocationIdQuery += "INNER JOIN ExternalProvider " +
                                                "ON Exam.ProviderID = ExternalProvider.ProviderID ";
            }

            // The justification join is added only when a justification is given. Being an inner
            // join, it leaves out images without a justification row.
            if (justification != null)
            {
                examImageIdByLocationIdQuery += "INNER JOIN ExamImageJustification " +
                                                "on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }

            // The organization is always required, and exams in the listed categories are always
            // left out. The category numbers are used as they stand.
            examImageIdByLocationIdQuery += "WHERE ExamImage.OrganizationID = @OrganizationId " +
                                            "AND Exam.ExamCategoryId NOT IN (3, 5, 6, 7)";
            
            if (locationId.HasValue)
            {
                examImageIdByLocationIdQuery += " AND ExamImage.LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                examImageIdByLocationIdQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }

            if (providerId.HasValue)
            {
                examImageIdByLocationIdQuery += " AND Exam.ProviderID = @ProviderId";
            }

            // Here the deleted filter tests only the image's own flag. The paged methods below
            // test the exam's flag as well.
            if (isDeleted.HasValue)
            {
                examImageIdByLocationIdQuery += " AND ExamImage.IsDeleted = @IsDeleted";
            }

            if (justification != null)
            {
                examImageIdByLocationIdQuery += " AND Justification LIKE @Justification";
            }

            // Both date bounds are inclusive. For a whole day, pass a maximum at the end of that
            // day, not its midnight.
            examImageIdByLocationIdQuery += " AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImageIdByLocationIdQuery, connection))
            {
                // Only the parameters whose placeholders were written into the SQL above are
                // added.
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId.Value);
                }

                if (providerId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId.Value);
                }

                if (isDeleted.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted.Value);
                }

                if (justification != null)
                {
                    // The justification is wrapped in % on both sides, so the match is a substring
                    // test. For example, "pain" becomes "%pain%" and matches "mild pain noted".
                    adapter.SelectCommand.Parameters.AddWithValue("@Justification", "%" + justification + "%");
                }

                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Returns one page of report rows for an organization, oldest first. Each row has ids, the
        /// acquisition date and both deleted flags, which are aliased IsDeletedExamImage and
        /// IsDeletedExam because the two tables share the column name.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationId(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, Grade? grade, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var examImagesByLocationIdQuery = "SELECT ExamImage.ExamImageID, ExamImage.OrganizationID, ExamImage.LocationID, " +
                                              "ExamImage.OnlineUserID, Exam.ProviderID, ExamImage.PatientID, ExamImage.ExamID, ExamImage.AcquisitionDate, " +
                                              "ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam " +
                                              "FROM ExamImage " +
                                              "INNER JOIN Exam " +
                                              "ON ExamImage.ExamID = Exam.ExamID ";

            // The grade join is added only when a grade is requested. Being an inner join, it
            // keeps only images that have a grade row.
            if (grade.HasValue)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageGrade " +
                                               "ON ExamImage.ExamImageID = ExamImageGrade.ExamImageID ";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageJustification " +
                                               "on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }

            examImagesByLocationIdQuery += "WHERE ExamImage.OrganizationID = @OrganizationId " +
                                           "AND Exam.ExamCategoryId NOT IN (3, 5, 6, 7)";

            if (locationId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }

            if (providerId.HasValue)
            {
                examImagesByLocationIdQuery += " AND Exam.ProviderID = @ProviderId";
            }

            // When isDeleted is true, the row is kept if either the image or its exam is deleted.
            if (isDeleted.HasValue && isDeleted.GetValueOrDefault())
            {
                examImagesByLocationIdQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }

            // When isDeleted is false, both the image and its exam must be undeleted. Both
            // conditions reuse the single @IsDeleted parameter, and a null isDeleted adds neither.
            if (isDeleted.HasValue && isDeleted == false)
            {
                examImagesByLocationIdQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }

            if (grade.HasValue)
            {
                examImagesByLocationIdQuery += " AND GradeID = @GradeId";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += " AND Justification LIKE @Justification";
            }

            // OFFSET … FETCH needs the ORDER BY in front of it on SQL Server. Ordering by
            // AcquisitionDate keeps the pages consistent with each other.
            examImagesByLocationIdQuery += " AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                                           "ORDER BY AcquisitionDate ASC " +
                                           "OFFSET @Offset " +
                                           "ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImagesByLocationIdQuery, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId.Value);
                }

                if (providerId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId.Value);
                }

                if (isDeleted.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted.Value);
                }

                if (grade.HasValue)
                {
                    // The grade enum is passed as a byte here, while
                    // GetImagesByLocationIdWithExternalIds passes it as a short.
                    adapter.SelectCommand.Parameters.AddWithValue("@GradeId", (byte)grade.Value);
                }

                if (justification != null)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@Justification", "%" + justification + "%");
                }

                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // The offset is the number of rows to skip. For pageNumber 3 and pageSize 20 it is
                // (3 − 1) × 20 = 40, so the page holds rows 41 to 60. Page numbers start at 1.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    // Cast<DataRow> exposes the filled rows without copying them into a new
                    // collection.
                    return dataset.Tables[0].Rows.Cast<DataRow>();
                }
            }
        }
        
        /// <summary>
        /// This variant returns external ids instead of internal ones. An image appears only when
        /// its location, user, exam provider and patient each have a row in the matching External
        /// table. Unlike GetImagesByLocationId, it does not exclude any exam categories.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationIdWithExternalIds(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, Grade? grade, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            // The four ExternalID columns are aliased by source, because a DataRow can hold only
            // one column named ExternalID.
            var examImagesByLocationIdQuery = "SELECT ExternalLocation.ExternalID AS ExternalLocationID, " +
                                              "ExternalOnlineUser.ExternalID AS ExternalOnlineUserID, ExternalProvider.ExternalID AS ExternalProviderID, " +
                                              "ExternalPatient.ExternalID AS ExternalPatientID, " +
                                              "ExamImage.ExamImageID, ExamImage.ExamID, ExamImage.AcquisitionDate, " +
                                              "ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam " +
                                              "FROM ExamImage " +
                                              "INNER JOIN ExternalLocation " +
                                              "ON ExamImage.LocationID = ExternalLocation.LocationID " +
                                              "INNER JOIN ExternalOnlineUser " +
                                              "ON ExamImage.OnlineUserID = ExternalOnlineUser.OnlineUserID " +
                                              "INNER JOIN Exam " +
                                              "ON ExamImage.ExamID = Exam.ExamID " +
                                              "INNER JOIN ExternalProvider " +
                                              "ON Exam.ProviderID = ExternalProvider.ProviderID " +
                                              "INNER JOIN ExternalPatient " +
                                              "ON ExamImage.PatientID = ExternalPatient.PatientID ";

            // The optional joins are appended after the fixed ones and before WHERE, the same as
            // in the methods above.
            if (grade.HasValue)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageGrade " +
                                               "ON ExamImage.ExamImageID = ExamImageGrade.ExamImageID ";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageJustification " +
                                               "on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }

            examImagesByLocationIdQuery += "WHERE ExamImage.OrganizationID = @OrganizationId";

            if (locationId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }

            if (providerId.HasValue)
            {
                examImagesByLocationIdQuery += " AND Exam.ProviderID = @ProviderId";
            }

            if (isDeleted.HasValue && isDeleted.GetValueOrDefault())
            {
                examImagesByLocationIdQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }

            if (isDeleted.HasValue && isDeleted == false)
            {
                examImagesByLocationIdQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }

            if (grade.HasValue)
            {
                examImagesByLocationIdQuery += " AND GradeID = @GradeId";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += " AND Justification LIKE @Justification";
            }

            examImagesByLocationIdQuery += " AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                                           "ORDER BY AcquisitionDate ASC " +
                                           "OFFSET @Offset " +
                                           "ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImagesByLocationIdQuery, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId.Value);
                }

                if (providerId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId.Value);
                }

                if (isDeleted.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted.Value);
                }

                if (grade.HasValue)
                {
                    // This method passes the grade as a short, unlike the byte used in
                    // GetImagesByLocationId.
                    adapter.SelectCommand.Parameters.AddWithValue("@GradeId", (short)grade.Value);
                }

                if (justification != null)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@Justification", "%" + justification + "%");
                }

                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    return dataset.Tables[0].Rows.Cast<DataRow>();
                }
            }
        }

        /// <summary>
        /// Same filters and paging as GetImagesByLocationId, except that there is no grade argument
        /// and only images with no ExamImageGrade row are returned.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationIdWithoutGrade(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification, DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var examImagesByLocationIdQuery = "SELECT ExamImage.ExamImageID, ExamImage.OrganizationID, ExamImage.LocationID, ExamImage.OnlineUserID, Exam.ProviderID, ExamImage.PatientID, ExamImage.ExamID, ExamImage.AcquisitionDate, " +
                                              "ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam " +
                                              "FROM ExamImage " +
                                              "INNER JOIN Exam " +
                                              "ON ExamImage.ExamID = Exam.ExamID ";

            if (justification != null)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageJustification " +
                                               "on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }

            examImagesByLocationIdQuery += "WHERE ExamImage.OrganizationID = @OrganizationId " +
                                           "AND Exam.ExamCategoryId NOT IN (3, 5, 6, 7)";

            if (locationId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }

            if (providerId.HasValue)
            {
                examImagesByLocationIdQuery += " AND Exam.ProviderID = @ProviderId";
            }

            if (isDeleted.HasValue && isDeleted.GetValueOrDefault())
            {
                examImagesByLocationIdQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }

            if (isDeleted.HasValue && isDeleted == false)
            {
                examImagesByLocationIdQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += " AND Justification LIKE @Justification";
            }

            // NOT EXISTS keeps an image only when no grade row refers to it. Unlike an inner join,
            // this cannot repeat or drop rows based on how many grades an image has.
            examImagesByLocationIdQuery += " AND NOT EXISTS (SELECT NULL FROM ExamImageGrade WHERE ExamImageGrade.ExamImageID = ExamImage.ExamImageID) AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                                           "ORDER BY AcquisitionDate ASC " +
                                           "OFFSET @Offset " +
                                           "ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImagesByLocationIdQuery, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId.Value);
                }

                if (providerId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId.Value);
                }

                if (isDeleted.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted.Value);
                }

                if (justification != null)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@Justification", "%" + justification + "%");
                }

                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    return dataset.Tables[0].Rows.Cast<DataRow>();
                }
            }
        }
        /// <summary>
        /// Combines the external-id joins of GetImagesByLocationIdWithExternalIds with the
        /// ungraded-only test of GetImagesByLocationIdWithoutGrade. It does not exclude exam
        /// categories.
        /// </summary>
        public static IEnumerable<DataRow> GetImagesByLocationIdWithoutGradeWithExternalIds(int organizationId, long? locationId, long? onlineUserId, long? providerId, bool? isDeleted, string justification,
            DateTime minimumDate, DateTime maximumDate, int pageNumber, int pageSize)
        {
            var examImagesByLocationIdQuery = "SELECT ExternalLocation.ExternalID AS ExternalLocationID, ExternalOnlineUser.ExternalID AS ExternalOnlineUserID, ExternalProvider.ExternalID AS ExternalProviderID, ExternalPatient.ExternalID AS ExternalPatientID, " +
                                              "ExamImage.ExamImageID, ExamImage.ExamID, ExamImage.AcquisitionDate, " +
                                              "ExamImage.IsDeleted AS IsDeletedExamImage, Exam.IsDeleted AS IsDeletedExam " +
                                              "FROM ExamImage " +
                                              "INNER JOIN ExternalLocation " +
                                              "ON ExamImage.LocationID = ExternalLocation.LocationID " +
                                              "INNER JOIN ExternalOnlineUser " +
                                              "ON ExamImage.OnlineUserID = ExternalOnlineUser.OnlineUserID " +
                                              "INNER JOIN Exam " +
                                              "ON ExamImage.ExamID = Exam.ExamID " +
                                              "INNER JOIN ExternalProvider " +
                                              "ON Exam.ProviderID = ExternalProvider.ProviderID " +
                                              "INNER JOIN ExternalPatient " +
                                              "ON ExamImage.PatientID = ExternalPatient.PatientID ";

            if (justification != null)
            {
                examImagesByLocationIdQuery += "INNER JOIN ExamImageJustification " +
                                               "on ExamImage.ExamImageID = ExamImageJustification.ExamImageID ";
            }

            examImagesByLocationIdQuery += "WHERE ExamImage.OrganizationID = @OrganizationId";

            if (locationId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.LocationID = @LocationId";
            }

            if (onlineUserId.HasValue)
            {
                examImagesByLocationIdQuery += " AND ExamImage.OnlineUserID = @OnlineUserId";
            }

            if (providerId.HasValue)
            {
                examImagesByLocationIdQuery += " AND Exam.ProviderID = @ProviderId";
            }

            if (isDeleted.HasValue && isDeleted.GetValueOrDefault())
            {
                examImagesByLocationIdQuery += " AND (ExamImage.IsDeleted = @IsDeleted OR Exam.IsDeleted = @IsDeleted) ";
            }

            if (isDeleted.HasValue && isDeleted == false)
            {
                examImagesByLocationIdQuery += " AND ExamImage.IsDeleted = @IsDeleted AND Exam.IsDeleted = @IsDeleted ";
            }

            if (justification != null)
            {
                examImagesByLocationIdQuery += " AND Justification LIKE @Justification";
            }

            // The ungraded test, the inclusive date range and the paging clause are appended last,
            // after all the optional conditions.
            examImagesByLocationIdQuery += " AND NOT EXISTS (SELECT NULL FROM ExamImageGrade WHERE ExamImageGrade.ExamImageID = ExamImage.ExamImageID) AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                                           "ORDER BY AcquisitionDate ASC " +
                                           "OFFSET @Offset " +
                                           "ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImagesByLocationIdQuery, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@OrganizationId", organizationId);

                if (locationId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);
                }

                if (onlineUserId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@OnlineUserId", onlineUserId.Value);
                }

                if (providerId.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@ProviderId", providerId.Value);
                }

                if (isDeleted.HasValue)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@IsDeleted", isDeleted.Value);
                }

                if (justification != null)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("@Justification", "%" + justification + "%");
                }

                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    return dataset.Tables[0].Rows.Cast<DataRow>();
                }
            }
        }

        /// <summary>
        /// Inserts one image row and returns its new ExamImageID. MSSQL and PostgreSQL take the id
        /// from seq_ExamImage before inserting, while VistaDB lets the table assign it and reads it
        /// back. Hidden, deleted and the display columns are not listed, so the database supplies
        /// their values.
        /// </summary>
        public static long AddSingleExamImage(int organizationId, long locationId, long onlineUserId, long patientId, long examId, ImageCategory imageCategory,
                                              AcquisitionDevice acquisitionDevice, Rotation rotation, Format imageFormat, Format thumbnailFormat, Filter filter, DateTime? acquisitionDate,
                                              string timezone, int[] toothNumbers, string acquisitionDeviceAttributes, string imagePath, int imageWidth, int imageHeight,
                                              string imageHash, string thumbnailPath, int thumbnailWidth, int thumbnailHeight, bool isGrayscale)
        {
            using (var connection = GetConnection())
            {
                // The connection is opened before the switch because the sequence query runs
                // inside it, before the insert command exists.
                connection.Open();

                DbCommand command;

                // Starts at -1. Each provider branch that does not throw replaces it, either from
                // the sequence or from the VistaDB identity read.
                long examImageId = -1;

                string from;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            // The sequence value is fetched first so that the insert can name the
                            // id explicitly and the method knows it without a second query.
                            command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImage", connection);
                            examImageId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            // When no acquisition date is given, the SQL calls GETUTCDATE()
                            // directly instead of using a parameter. The @AcquisitionDate
                            // placeholder exists only when a date was supplied.
                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "GETUTCDATE()";

                            command = GetCommand("INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, " +
                                                 "@ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale)", connection);

                            // The id parameter is added here because only the sequence branches
                            // have an @ExamImageId placeholder. The VistaDB insert has none.
                            command.Parameters.AddWithValue("@ExamImageId", examImageId);
                        }
                        break;

                    case DataProvider.Postgresql:
                        {
                            command = GetCommand("SELECT nextval('seq_ExamImage')", connection);
                            examImageId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            // PostgreSQL uses now() as the server-side default date.
                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "now()";

                            command = GetCommand("INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, IsGrayscale) VALUES " +
                                                 "(@ExamImageId, @OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, " +
                                                 "@ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale)", connection);

                            command.Parameters.AddWithValue("@ExamImageId", examImageId);
                        }
                        break;

                    case DataProvider.VistaDB:
                        {
                            // VistaDB defaults the date to GETUTCDATE(), the same as MSSQL.
                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "GETUTCDATE()";

                            // It requires the use of this function to get the auto-inserted id
                            command = GetCommand("INSERT INTO ExamImage (OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, IsGrayscale) VALUES (@OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, " +
                                                 "@ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @IsGrayscale); SELECT @@IDENTITY;", connection);
                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // These parameters are shared by all three INSERT texts, so they are added once
                // after the switch. Enum values are sent as short to match the smallint-style id
                // columns.
                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@ExamId", examId);
                command.Parameters.AddWithValue("@ImageCategoryId", (short)imageCategory);
                command.Parameters.AddWithValue("@AcquisitionDeviceId", (short)acquisitionDevice);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@ImageFormatId", (short)imageFormat);
                command.Parameters.AddWithValue("@ThumbnailFormatId", (short)thumbnailFormat);
                command.Parameters.AddWithValue("@FilterId", (short)filter);

                // The parameter is added only when the SQL text contains @AcquisitionDate. This
                // keeps the command's parameter set and its placeholders the same.
                if (acquisitionDate.HasValue)
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate.Value);
                    
                command.Parameters.AddWithValue("@Timezone", timezone);
                // FromIntArrayToString produces the single string that the LIKE filters in the
                // list queries search in.
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                command.Parameters.AddWithValue("@AcquisitionDeviceAttributes", acquisitionDeviceAttributes);
                command.Parameters.AddWithValue("@ImagePath", imagePath);
                command.Parameters.AddWithValue("@ImageWidth", imageWidth);
                command.Parameters.AddWithValue("@ImageHeight", imageHeight);
                command.Parameters.AddWithValue("@ImageHash", imageHash);
                command.Parameters.AddWithValue("@ThumbnailPath", thumbnailPath);
                command.Parameters.AddWithValue("@ThumbnailWidth", thumbnailWidth);
                command.Parameters.AddWithValue("@ThumbnailHeight", thumbnailHeight);
                command.Parameters.AddWithValue("@IsGrayscale", isGrayscale);

                // The sequence branches already know the id, so they only need a row count. The
                // VistaDB batch ends with SELECT @@IDENTITY, and ExecuteScalar returns that value
                // as the new id.
                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    examImageId = Convert.ToInt64(command.ExecuteScalar());
                }

                // The command is disposed by hand because it was reassigned inside the switch and
                // is not in a using block. The connection's using block still closes the
                // connection if an exception skips these lines.
                command.Dispose();

                connection.Close();

                return examImageId;
            }
        }

        /// <summary>
        /// Works like AddSingleExamImage but also writes IsMirrored, IsFlipped and TemplateIndex. A
        /// new template image therefore starts with its placement and orientation already stored.
        /// </summary>
        public static long AddTemplateExamImage(int organizationId, long locationId, long onlineUserId, long patientId, long examId, ImageCategory imageCategory,
                                              AcquisitionDevice acquisitionDevice, Rotation rotation, bool isMirrored, bool isFlipped, Format imageFormat, Format thumbnailFormat, Filter filter, DateTime? acquisitionDate,
                                              string timezone, int[] toothNumbers, string acquisitionDeviceAttributes, string imagePath, int imageWidth, int imageHeight,
                                              string imageHash, string thumbnailPath, int thumbnailWidth, int thumbnailHeight, int templateIndex, bool isGrayscale)
        {
            using (var connection = GetConnection())
            {
                connection.Open();

                DbCommand command;

                long examImageId = -1;

                string from;

                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            // Same id strategy as the single insert: the sequence first for MSSQL,
                            // then an insert that names the id.
                            command = GetCommand("SELECT NEXT VALUE FOR seq_ExamImage", connection);
                            examImageId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "GETUTCDATE()";

                            command = GetCommand("INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES (@ExamImageId, @OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, " +
                                                 "@ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale)", connection);

                            command.Parameters.AddWithValue("@ExamImageId", examImageId);
                        }
                        break;

                    case DataProvider.Postgresql:
                        {
                            command = GetCommand("SELECT nextval('seq_ExamImage')", connection);
                            examImageId = Convert.ToInt64(command.ExecuteScalar());
                            command.Dispose();

                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "now()";

                            // The PostgreSQL text lists the same columns in the same order as the
                            // MSSQL text. Only the date default differs.
                            command = GetCommand("INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES " +
                                                 "(@ExamImageId, @OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, @ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale)", connection);

                            command.Parameters.AddWithValue("@ExamImageId", examImageId);
                        }
                        break;

                    case DataProvider.VistaDB:
                        {
                            from = acquisitionDate.HasValue ? "@AcquisitionDate" : "GETUTCDATE()";

                            // It requires the use of this function to get the auto-inserted id
                            command = GetCommand("INSERT INTO ExamImage (OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, " +
                                                 "AcquisitionDeviceID, RotationID, IsMirrored, IsFlipped, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, " +
                                                 "AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, " +
                                                 "ThumbnailHeight, TemplateIndex, IsGrayscale) VALUES (@OrganizationId, @LocationId, " +
                                                 "@OnlineUserId, @PatientId, @ExamId, @ImageCategoryId, @AcquisitionDeviceId, @RotationId, @IsMirrored, @IsFlipped, " +
                                                 "@ImageFormatId, @ThumbnailFormatId, @FilterId, " + from + ", @Timezone, @ToothNumbers, @AcquisitionDeviceAttributes, @ImagePath, " +
                                                 "@ImageWidth, @ImageHeight, @ImageHash, @ThumbnailPath, @ThumbnailWidth, @ThumbnailHeight, @TemplateIndex, @IsGrayscale); SELECT @@IDENTITY;", connection);
                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@OrganizationId", organizationId);
                command.Parameters.AddWithValue("@LocationId", locationId);
                command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
                command.Parameters.AddWithValue("@PatientId", patientId);
                command.Parameters.AddWithValue("@ExamId", examId);
                command.Parameters.AddWithValue("@ImageCategoryId", (short)imageCategory);
                command.Parameters.AddWithValue("@AcquisitionDeviceId", (short)acquisitionDevice);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@ImageFormatId", (short)imageFormat);
                command.Parameters.AddWithValue("@ThumbnailFormatId", (short)thumbnailFormat);
                command.Parameters.AddWithValue("@FilterId", (short)filter);

                if (acquisitionDate.HasValue)
                    command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate.Value);
                    
                command.Parameters.AddWithValue("@Timezone", timezone);
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());
                command.Parameters.AddWithValue("@AcquisitionDeviceAttributes", acquisitionDeviceAttributes);
                command.Parameters.AddWithValue("@ImagePath", imagePath);
                command.Parameters.AddWithValue("@ImageWidth", imageWidth);
                command.Parameters.AddWithValue("@ImageHeight", imageHeight);
                command.Parameters.AddWithValue("@ImageHash", imageHash);
                command.Parameters.AddWithValue("@ThumbnailPath", thumbnailPath);
                command.Parameters.AddWithValue("@ThumbnailWidth", thumbnailWidth);
                command.Parameters.AddWithValue("@ThumbnailHeight", thumbnailHeight);
                // TemplateIndex is always bound as a non-null int here. The getter, however,
                // treats the column as nullable.
                command.Parameters.AddWithValue("@TemplateIndex", templateIndex);
                command.Parameters.AddWithValue("@IsGrayscale", isGrayscale);

                if (DataStore.DataProvider != DataProvider.VistaDB)
                {
                    command.ExecuteNonQuery();
                }
                else
                {
                    examImageId = Convert.ToInt64(command.ExecuteScalar());
                }

                command.Dispose();

                connection.Close();

                return examImageId;
            }
        }

        /// <summary>
        /// Returns the organization id of one image. The row must exist: with no row, Rows[0]
        /// throws instead of returning a default.
        /// </summary>
        public static int GetOrganizationIdForExamImage(long examImageId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT OrganizationID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamImageID = @ExamImageId", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    return (int)dataset.Tables[0].Rows[0]["OrganizationID"];
                }
            }
        }

        /// <summary>
        /// Collects every tooth named on the exam's non-hidden images into one ascending list with
        /// no repeats. Deleted images are not excluded. For rows "3,5" and "5,7" the list becomes
        /// [3, 5, 5, 7] after sorting and [3, 5, 7] after Distinct.
        /// </summary>
        public static int[] GetToothNumbersForExamImages(long examId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT ToothNumbers " +
                                                "FROM ExamImage " +
                                                "WHERE ExamID = @ExamId AND IsHidden = 'false'", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var resultingToothNumbers = new List<int>();

                    // Each row's comma list is parsed separately. An image with an empty
                    // ToothNumbers contributes whatever FromStringToIntArray returns for an empty
                    // string.
                    foreach (DataRow dataRow in dataset.Tables[0].Rows)
                        resultingToothNumbers.AddRange(((string)dataRow["ToothNumbers"]).FromStringToIntArray());

                    // Since we are using a list we order according to the
                    // ascending order of the elements
                    resultingToothNumbers.Sort();

                    // Since we are using a list, we use extension method to remove duplicates
                    return resultingToothNumbers.Distinct().ToArray();
                }
            }
        }

        /// <summary>
        /// Counts the exam's images that are not deleted, including hidden ones. This is the same
        /// set that GetNonDeletedExamImagesByExamId lists.
        /// </summary>
        public static int GetNonDeletedExamImageCountForExam(long examId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT COUNT(*) " +
                                            "FROM ExamImage " +
                                            "WHERE ExamID = @ExamId " +
                                            "AND IsDeleted = 'false'", connection))
            {
                command.Parameters.AddWithValue("@ExamId", examId);

                connection.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();

                return result;
            }
        }

        /// <summary>
        /// Counts the set that GetNonHiddenNonDeletedExamImagesByExamId lists.
        /// </summary>
        public static int GetNonHiddenNonDeletedExamImageCountForExam(long examId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT COUNT(*) " +
                                            "FROM ExamImage " +
                                            "WHERE ExamID = @ExamId " +
                                            "AND IsHidden = 'false' " +
                                            "AND IsDeleted = 'false'", connection))
            {
                command.Parameters.AddWithValue("@ExamId", examId);

                connection.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();

                return result;
            }
        }

        /// <summary>
        /// Counts images whose ToothNumbers is exactly an empty string, whether deleted or hidden.
        /// A NULL value does not equal '' and is not counted.
        /// </summary>
        public static int GetExamImageWithoutTeethCountForExam(long examId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("SELECT COUNT(*) " +
                                            "FROM ExamImage " +
                                            "WHERE ExamID = @ExamId " +
                                            "AND ToothNumbers = ''", connection))
            {
                command.Parameters.AddWithValue("@ExamId", examId);

                connection.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();

                return result;
            }
        }

        /// <summary>
        /// Returns a patient's image ids within an inclusive date range, newest first, optionally
        /// limited to one exam and optionally paged. The deleted and hidden flags are not checked.
        /// </summary>
        public static IEnumerable<long> GetExamImageByPatientId(long patientId, long? examId, DateTime minimumDate,
            DateTime maximumDate, int? pageNumber, int? pageSize)
        {
            // The text ends in "AND " on purpose. Either the exam condition or the date condition
            // follows, so the WHERE clause is always complete.
            var examImage = "SELECT ExamImageID " +
                            "FROM ExamImage " +
                            "WHERE PatientID = @PatientId " +
                            "AND ";
            if (examId.HasValue)
                examImage += "ExamID = @ExamId " +
                             "AND ";

            examImage += "AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                         "ORDER BY AcquisitionDate DESC " +
                         "OFFSET @Offset " +
                         "ROWS FETCH NEXT @Fetch ROWS ONLY";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImage, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                if (examId.HasValue)
                    adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId.Value);
                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
                // The ?? applies to the whole product, so a null pageNumber or pageSize gives
                // offset 0. For pageNumber 2 and pageSize 25 the offset is 25.
                adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize ?? 0);
                // With no page size, FETCH asks for int.MaxValue rows, which returns everything
                // after the offset.
                adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize ?? int.MaxValue);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long) dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }
        
        /// <summary>
        /// Counts the same rows that GetExamImageByPatientId filters, ignoring paging. This gives
        /// the total a caller needs to work out the number of pages.
        /// </summary>
        public static int GetExamImageTotalByPatientId(long patientId, long? examId, DateTime minimumDate, DateTime maximumDate)
        {
            var examImageTotal = "SELECT COUNT(*) FROM ExamImage " +
                                 "WHERE PatientID = @PatientId ";

            if (examId.HasValue)
                examImageTotal += "AND ExamID = @ExamId ";

            examImageTotal += "AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate";

            using (var connection = GetConnection())
            using (var command = GetCommand(examImageTotal, connection))
            {
                command.Parameters.AddWithValue("@PatientId", patientId);
                if (examId.HasValue)
                    command.Parameters.AddWithValue("@ExamId", examId.Value);
                command.Parameters.AddWithValue("@MinimumDate", minimumDate);
                command.Parameters.AddWithValue("@MaximumDate", maximumDate);

                connection.Open();
                var result = Convert.ToInt32(command.ExecuteScalar());
                connection.Close();

                return result;
            }
        }

        /// <summary>
        /// Returns the stored AnalysisID, passing String.Empty to DataStore.GetColumnData for the
        /// column. The image row must exist, because Rows[0] is read without a check.
        /// </summary>
        public static string GetAnalysisIdForExamImage(long examImageId)
        {
            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter("SELECT AnalysisID " +
                                                "FROM ExamImage " +
                                                "WHERE ExamImageID = @ExamImageId", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@ExamImageId", examImageId);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    return DataStore.GetColumnData(dataset.Tables[0].Rows[0], "AnalysisID", String.Empty);
                }
            }
        }

        /// <summary>
        /// Finds an image id by its AnalysisID. It returns -1 when no row matches, and the first
        /// row the database returns when several match.
        /// </summary>
        public static long GetExamImageIdByAnalysisId(string analysisId)
        {
            var examImageId = -1L;

            using (var connection = GetConnection())
            {
                DbCommand command;

                // Only the row-limit syntax differs between providers: TOP 1 for MSSQL and
                // VistaDB, LIMIT 1 for PostgreSQL.
                switch (DataStore.DataProvider)
                {
                    case DataProvider.MSSQL:
                        {
                            command = DataStore.GetCommand("SELECT TOP 1 ExamImageID " +
                                                           "FROM ExamImage " +
                                                           "WHERE AnalysisId = @AnalysisId", connection);
                        }
                        break;

                    case DataProvider.Postgresql:
                        {
                            command = DataStore.GetCommand("SELECT ExamImageID " +
                                                           "FROM ExamImage " +
                                                           "WHERE AnalysisId = @AnalysisId LIMIT 1",
                                                           connection);

                        }
                        break;

                    case DataProvider.VistaDB:
                        {
                            command = DataStore.GetCommand("SELECT TOP 1 ExamImageID " +
                                                           "FROM ExamImage " +
                                                           "WHERE AnalysisId = @AnalysisId", connection);

                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                command.Parameters.AddWithValue("@AnalysisId", analysisId);

                connection.Open();
                var result = command.ExecuteScalar();
                command.Dispose();
                connection.Close();

                // With no matching row, ExecuteScalar returns null and the -1 set above is kept.
                if (result != null)
                    examImageId = Convert.ToInt64(result);
            }

            return examImageId;
        }

        /// <summary>
        /// Lists a patient's images in the three listed categories, within an inclusive date range,
        /// that have no AnalysisID yet, optionally limited to one location. It checks neither the
        /// deleted nor the hidden flag and has no ORDER BY.
        /// </summary>
        public static IEnumerable<long> GetExamImagesForPearlHistoricalAnalysis(long patientId, long? locationId, DateTime minimumDate, DateTime maximumDate)
        {
            // Once SetAnalysisIdForExamImage stores an id for an image, that image no longer
            // matches AnalysisID IS NULL and drops out of this list. Storing an empty string also
            // counts as set.
            var examImages = "SELECT ExamImageID " +
                             "FROM ExamImage " +
                             "WHERE PatientID = @PatientId " +
                             "AND ImageCategoryID IN (1,7,3) AND AcquisitionDate >= @MinimumDate AND AcquisitionDate <= @MaximumDate " +
                             "AND AnalysisID IS NULL";

            if (locationId.HasValue)
                examImages += " AND LocationID = @LocationId";

            using (var connection = GetConnection())
            using (var adapter = GetDataAdapter(examImages, connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
                adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
                adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);

                if (locationId.HasValue)
                    adapter.SelectCommand.Parameters.AddWithValue("@LocationId", locationId.Value);

                using (var dataset = new DataSet())
                {
                    adapter.Fill(dataset);

                    var examImageIds = new long[dataset.Tables[0].Rows.Count];

                    for (var i = 0; i < examImageIds.Length; i++)
                        examImageIds[i] = (long)dataset.Tables[0].Rows[i]["ExamImageID"];

                    return examImageIds;
                }
            }
        }

        /// <summary>
        /// Writes the analysis id as given. A null string is not converted to DBNull here, unlike
        /// the annotation setters below.
        /// </summary>
        public static void SetAnalysisIdForExamImage(long examImageId, string analysisId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET AnalysisID = @AnalysisId " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@AnalysisId", analysisId);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Changes only the image row. The Exam row joined by ExamID is not touched, so the image
        /// stays attached to its original exam.
        /// </summary>
        public static void SetPatientIdForExamImage(long examImageId, long patientId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET PatientID = @PatientId " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@PatientId", patientId);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Gamma and Contrast are written together in one statement. They are never updated
        /// separately in the shown code.
        /// </summary>
        public static void SetGammaContrastForExamImage(long examImageId, double gamma, int contrast)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET Gamma = @Gamma, Contrast = @Contrast " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@Gamma", gamma);
                command.Parameters.AddWithValue("@Contrast", contrast);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Writes both levels in one statement, as shorts.
        /// </summary>
        public static void SetBlackWhiteLevels(long examImageId, short blackLevel, short whiteLevel)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET BlackLevel = @BlackLevel, WhiteLevel = @WhiteLevel " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@BlackLevel", blackLevel);
                command.Parameters.AddWithValue("@WhiteLevel", whiteLevel);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// The value is stored as given. The AcquisitionDate getter labels whatever comes back as
        /// UTC, so the caller is expected to pass a UTC time.
        /// </summary>
        public static void SetAcquisitionDate(long examImageId, DateTime acquisitionDate)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage SET AcquisitionDate = @AcquisitionDate WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@AcquisitionDate", acquisitionDate);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Saves the full set of display settings in one UPDATE: orientation, filter, inversion,
        /// and the annotation, measurement and calibration-line text. Calibration values and pixel
        /// size are left unchanged.
        /// </summary>
        public static void SetOneClickForExamImage(long examImageId, Rotation rotation, Filter filter, bool isFlipped, bool isMirrored, short additionalRotation, bool isInverted,
                                                   string annotations, string measurements, string calibrationLine)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET RotationID = @RotationId, FilterID = @FilterId, IsFlipped = @IsFlipped, IsMirrored = @IsMirrored, AdditionalRotation = @AdditionalRotation, IsInverted = @IsInverted, " +
                                            "Annotations = @Annotations, Measurements = @Measurements, CalibrationLine = @CalibrationLine " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@FilterId", (short)filter);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@AdditionalRotation", additionalRotation);
                command.Parameters.AddWithValue("@IsInverted", isInverted);
                // A null string becomes DBNull.Value so the column is set to SQL NULL. ADO.NET
                // treats a parameter whose Value is null as not supplied.
                command.Parameters.AddWithValue("@Annotations", (object)annotations ?? DBNull.Value);
                command.Parameters.AddWithValue("@Measurements", (object)measurements ?? DBNull.Value);
                command.Parameters.AddWithValue("@CalibrationLine", (object)calibrationLine ?? DBNull.Value);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Updates only the four orientation and inversion fields. It leaves RotationID and the
        /// text columns untouched.
        /// </summary>
        public static void SetFlipMirrorAdditionalRotationInvertForExamImage(long examImageId, bool isFlipped, bool isMirrored, short additionalRotation, bool isInverted)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET IsFlipped = @IsFlipped, IsMirrored = @IsMirrored, AdditionalRotation = @AdditionalRotation, IsInverted = @IsInverted " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@AdditionalRotation", additionalRotation);
                command.Parameters.AddWithValue("@IsInverted", isInverted);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// A null annotations string clears the column to SQL NULL. The getter then reads it
        /// through GetColumnData with String.Empty.
        /// </summary>
        public static void SetAnnotationsForExamImage(long examImageId, string annotations)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET Annotations = @Annotations " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@Annotations", (object)annotations ?? DBNull.Value);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// The line may be null and is then stored as SQL NULL. The two numbers are non-nullable
        /// here, so this setter always writes numeric values.
        /// </summary>
        public static void SetCalibrationForExamImage(long examImageId, string calibrationLine, double calibrationValue,
                                                      double calibratedPixelSize)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET CalibrationLine = @CalibrationLine, CalibrationValue = @CalibrationValue, CalibratedPixelSize = @CalibratedPixelSize " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@CalibrationLine", (object)calibrationLine ?? DBNull.Value);
                command.Parameters.AddWithValue("@CalibrationValue", calibrationValue);
                command.Parameters.AddWithValue("@CalibratedPixelSize", calibratedPixelSize);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Null measurements are stored as SQL NULL, the same as the other text setters.
        /// </summary>
        public static void SetMeasurementsForExamImage(long examImageId, string measurements)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET Measurements = @Measurements " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@Measurements", (object)measurements ?? DBNull.Value);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Hidden images drop out of the non-hidden lists and counts and out of
        /// GetToothNumbersForExamImages, but the deleted-only queries still include them.
        /// </summary>
        public static void SetIsHiddenForExamImage(long examImageId, bool isHidden)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET IsHidden = @IsHidden " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@IsHidden", isHidden);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Deleting this way only sets the flag, so the row and its files stay. It can be undone by
        /// passing false. DeleteExamImage is the method that removes the row.
        /// </summary>
        public static void SetIsDeletedForExamImage(long examImageId, bool isDeleted)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET IsDeleted = @IsDeleted " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@IsDeleted", isDeleted);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Overwrites TemplateIndex alone. It stores a non-null int even for images that were added
        /// without one.
        /// </summary>
        public static void SetTemplateIndexForExamImage(long examImageId, int templateIndex)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET TemplateIndex = @TemplateIndex " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@TemplateIndex", templateIndex);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Moves an image to another template slot and stores the orientation and text that go with
        /// it, in one statement.
        /// </summary>
        public static void SetTemplateIndexTransformation(long examImageId, int templateIndex, Rotation rotation, bool isMirrored, bool isFlipped, string annotations, string measurements, string calibrationLine)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET TemplateIndex = @TemplateIndex, RotationID = @RotationId, IsMirrored = @IsMirrored, IsFlipped = @IsFlipped, Annotations = @Annotations, Measurements = @Measurements, CalibrationLine = @CalibrationLine " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@TemplateIndex", templateIndex);
                command.Parameters.AddWithValue("@RotationId", (short)rotation);
                command.Parameters.AddWithValue("@IsMirrored", isMirrored);
                command.Parameters.AddWithValue("@IsFlipped", isFlipped);
                command.Parameters.AddWithValue("@Annotations", (object)annotations ?? DBNull.Value);
                command.Parameters.AddWithValue("@Measurements", (object)measurements ?? DBNull.Value);
                command.Parameters.AddWithValue("@CalibrationLine", (object)calibrationLine ?? DBNull.Value);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Replaces the whole tooth list with the given array, serialized the same way as at
        /// insert. This changes which teeth-based queries match the image.
        /// </summary>
        public static void SetTeethForExamImage(long examImageId, int[] toothNumbers)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("UPDATE ExamImage " +
                                            "SET ToothNumbers = @ToothNumbers " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);
                command.Parameters.AddWithValue("@ToothNumbers", toothNumbers.FromIntArrayToString());

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }

        /// <summary>
        /// Permanently removes the row, unlike SetIsDeletedForExamImage. The shown code touches no
        /// other table, such as ExamImageGrade or ExamImageJustification.
        /// </summary>
        public static void DeleteExamImage(long examImageId)
        {
            using (var connection = GetConnection())
            using (var command = GetCommand("DELETE FROM ExamImage " +
                                            "WHERE ExamImageID = @ExamImageId", connection))
            {
                command.Parameters.AddWithValue("@ExamImageId", examImageId);

                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
        }
    }
}
