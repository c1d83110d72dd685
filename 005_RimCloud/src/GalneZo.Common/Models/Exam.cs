using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace GalneZo.Common.DataAccess
{
	public class Exam : TableRowBase
	{
		#region Properties - Primary Key

		public long ExamId => base.Id;

		#endregion

		#region Properties - Foreign Key

		public int OrganizationId => (int)DataRow["OrganizationID"];
		
		public long LocationId => (long)DataRow["LocationID"];
		public long OnlineUserId => (long)DataRow["OnlineUserID"];
		public long ProviderId => (long)DataRow["ProviderID"];
		public long PatientId => (long)DataRow["PatientID"];

		public ExamCategory ExamCategory => (ExamCategory)Convert.ToInt16(DataRow["ExamCategoryID"]);
		public Template Template => (Template)Convert.ToInt16(DataRow["TemplateID"]);
		public long? CustomTemplateId => GetColumnData<long?>("CustomTemplateID");

		#endregion

		#region Properties - Table Columns

		public string Name => (string)DataRow["Name"];
		public string ProcedureCode => GetColumnData<string>("ProcedureCode", string.Empty);

		public DateTime ExamDate => DateTime.SpecifyKind((DateTime)DataRow["ExamDate"], DateTimeKind.Utc);
		public string Timezone => (string)DataRow["Timezone"];
		public bool IsDeleted => (bool)DataRow["IsDeleted"];

		#endregion

		#region Constructor

		public Exam(long id) : base(id)
		{
		}

		#endregion

		#region Base Class Overrides

		protected override string TableName => "Exam";
		protected override string PrimaryKeyName => "ExamID";

		#endregion

		#region Methods - Database Specific

		/// <summary>
		/// Determines whether an Exam with the given examId exists.
		/// </summary>
		/// <returns>True if the Exam table has a row with the given examId.</returns>
		public static bool DoesExamExist(long examId)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("SELECT COUNT(1) FROM Exam WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);
				connection.Open();
				var numberOfExams = Convert.ToInt32(command.ExecuteScalar());
				connection.Close();
				return numberOfExams != 0;
			}
		}

		/// <summary>
		/// Used by the manage database functions to determine if the database should be created anew or not.
		/// </summary>
		/// <returns>True if the database has an Exam table AND has rows.</returns>
		public static bool DoExamsExist()
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("SELECT COUNT(*) FROM Exam", connection))
			{
				connection.Open();
				var numberOfExams = Convert.ToInt32(command.ExecuteScalar());
				connection.Close();
				return numberOfExams != 0;
			}
		}

		/// <summary>
		/// Returns a single row for all Patients that have at least one exam associated.
		/// </summary>
		public static IEnumerable<DataRow> GetPatientsWithExams()
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT DISTINCT Exam.PatientID, Patient.FirstName, Patient.LastName, Patient.DateOfBirth FROM Exam INNER JOIN Patient ON Exam.PatientID = Patient.PatientID", connection))
			using (var dataSet = new DataSet())
			{
				adapter.Fill(dataSet);
				return dataSet.Tables[0].Rows.Cast<DataRow>();
			}
		}

		/// <summary>
		/// Returns an array of ExamIds for the given patientId
		/// </summary>
		public static IEnumerable<long> GetExamsByPatientId(long patientId)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);

					var examIds = new long[dataSet.Tables[0].Rows.Count];
					for (var i = 0; i < examIds.Length; i++)
					{
						examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
					}

					return examIds;
				}
			}
		}

		/// <summary>
		/// Only the exams within the min-max dates of examDate will be returned.
		/// </summary>
		public static IEnumerable<long> GetExamDataByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate, int? pageNumber, int? pageSize)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND ExamDate >= @MinimumDate AND ExamDate <= @MaximumDate ORDER BY ExamDate DESC OFFSET @Offset ROWS FETCH NEXT @Fetch ROWS ONLY", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
				adapter.SelectCommand.Parameters.AddWithValue("@MinimumDate", minimumDate);
				adapter.SelectCommand.Parameters.AddWithValue("@MaximumDate", maximumDate);
				adapter.SelectCommand.Parameters.AddWithValue("@Offset", (pageNumber - 1) * pageSize);
				adapter.SelectCommand.Parameters.AddWithValue("@Fetch", pageSize);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);

					var examIds = new long[dataSet.Tables[0].Rows.Count];
					for (var i = 0; i < examIds.Length; i++)
					{
						examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
					}

					return examIds;
				}
			}
		}

		/// <summary>
		/// Only the exams within the min-max dates of examDate will be counted.
		/// </summary>
		public static int GetExamTotalByPatientId(long patientId, DateTime minimumDate, DateTime maximumDate)
		{
			int result;
			using (var connection = GetConnection())
			using (var command = GetCommand("SELECT COUNT(*) FROM Exam WHERE PatientID = @PatientId AND ExamDate >= @MinimumDate AND ExamDate <= @MaximumDate", connection))
			{
				command.Parameters.AddWithValue("@PatientId", patientId);
				command.Parameters.AddWithValue("@MinimumDate", minimumDate);
				command.Parameters.AddWithValue("@MaximumDate", maximumDate);

				connection.Open();
				result = Convert.ToInt32(command.ExecuteScalar());
				connection.Close();
			}

			return result;
		}

		/// <summary>
		/// Returns an array of ExamIds for the given patientId that have IsDeleted set to false
		/// </summary>
		public static IEnumerable<long> GetNonHiddenExamsByPatientId(long patientId)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND IsDeleted = 'false' ORDER BY ExamDate DESC", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);

					var examIds = new long[dataSet.Tables[0].Rows.Count];
					for (var i = 0; i < examIds.Length; i++)
					{
						examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
					}

					return examIds;
				}
			}
		}

		/// <summary>
		/// Returns an array of ExamIds for the given patientId that are eligible to have an attached device
		/// </summary>
		public static IEnumerable<long> GetAttachableExamsByPatientId(long patientId)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT DISTINCT Exam.ExamID, ExamDate FROM Exam INNER JOIN ExamImage ON Exam.ExamID = ExamImage.ExamID WHERE Exam.PatientID = @PatientId AND Exam.IsDeleted = 'false' AND (ExamCategoryID IN (2,3,4,5) OR ExamCategoryID IN (6,7) AND Image_FormatID IN (1,2)) ORDER BY ExamDate DESC", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);

					var examIds = new long[dataSet.Tables[0].Rows.Count];
					for (var i = 0; i < examIds.Length; i++)
					{
						examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
					}

					return examIds;
				}
			}
		}

		/// <summary>
		/// Updates the Exam.ExamDate value for the given examId to the given examDate.
		/// </summary>
		/// <param name="examId">Primary Key</param>
		/// <param name="examDate">The desired examDate</param>
		public static void SetExamDate(long examId, DateTime examDate)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("UPDATE Exam SET ExamDate = @ExamDate WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);
				command.Parameters.AddWithValue("@ExamDate", examDate);

				connection.Open();
				command.ExecuteNonQuery();
				connection.Close();
			}
		}

		/// <summary>
		/// Updates the Exam.Name value for the given examId to the given name.
		/// </summary>
		/// <param name="examId">Primary Key</param>
		/// <param name="name">The desired name</param>
		public static void SetExamName(long examId, string name)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("UPDATE Exam SET Name = @Name WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);
				command.Parameters.AddWithValue("@Name", name);

				connection.Open();
				command.ExecuteNonQuery();
				connection.Close();
			}
		}

		/// <summary>
		/// Updates the Exam.IsDeleted value for the given examId to the given isDeleted.
		/// </summary>
		/// <param name="examId">Primary Key</param>
		/// <param name="isDeleted">The desired isDeleted</param>
		public static void SetIsDeletedForExam(long examId, bool isDeleted)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("UPDATE Exam SET IsDeleted = @IsDeleted WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);
				command.Parameters.AddWithValue("@IsDeleted", isDeleted);

				connection.Open();
				command.ExecuteNonQuery();
				connection.Close();
			}
		}

		/// <summary>
		/// Updates the Exam.PatientId value for the given examId to the given patientId.
		/// </summary>
		/// <param name="examId">Primary Key</param>
		/// <param name="patientId">The desired patientId</param>
		public static void SetPatientIdForExam(long examId, long patientId)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("UPDATE Exam SET PatientID = @PatientId WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);
				command.Parameters.AddWithValue("@PatientId", patientId);

				connection.Open();
				command.ExecuteNonQuery();
				connection.Close();
			}
		}

		/// <summary>
		/// Returns all Exam ids that match the given patientId AND examCategory AND IsDeleted is false
		/// </summary>
		public static IEnumerable<long> GetExamsByPatientId(long patientId, ExamCategory examCategory)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT ExamID FROM Exam WHERE PatientID = @PatientId AND ExamCategoryID = @ExamCategoryId AND IsDeleted = 'false' ORDER BY ExamDate DESC", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@PatientId", patientId);
				adapter.SelectCommand.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);

					var examIds = new long[dataSet.Tables[0].Rows.Count];
					for (var i = 0; i < examIds.Length; i++)
					{
						examIds[i] = (long)dataSet.Tables[0].Rows[i]["ExamID"];
					}

					return examIds;
				}
			}
		}

		/// <summary>
		/// Insert the given fields as a new DataRow in the Exam table and returns the Identification assigned.
		/// </summary>
		/// <param name="organizationId">Foreign Key (required)</param>
		/// <param name="locationId">Foreign Key (required)</param>
		/// <param name="onlineUserId">Foreign Key (required)</param>
		/// <param name="providerId">Foreign Key (required)</param>
		/// <param name="patientId">Foreign Key (required)</param>
		/// <param name="examCategory">The category of the exam (required)</param>
		/// <param name="procedureCode">The procedure code of the exam (optional)</param>
		/// <param name="customTemplateId">Foreign Key (optional)</param>
		/// <param name="template">The ExamType of the exam (required)</param>
		/// <param name="name">The label for the exam (required)</param>
		/// <param name="examDate">The UTC datetime of the exam (optional)</param>
		/// <param name="timezone">The timezone that the facility is located in (required)</param>
		public static long AddExam(int organizationId, long locationId, long onlineUserId, long providerId, long patientId,
			ExamCategory examCategory, string procedureCode, long? customTemplateId, Template template, string name, DateTime? examDate, string timezone)
		{
			using (var connection = GetConnection())
			{
				connection.Open();
				DbCommand command;
				long examId = -1;

				switch (DataStore.DataProvider)
				{
					case DataProvider.MSSQL:
						command = GetCommand("SELECT NEXT VALUE FOR seq_Exam", connection);
						examId = Convert.ToInt64(command.ExecuteScalar());
						command.Dispose();

						var examDateSql = examDate == null ? "GETUTCDATE()" : "@ExamDate";
						command = GetCommand("INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
						                     "VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateSql + ", @Timezone)",
							connection);
						command.Parameters.AddWithValue("@ExamId", examId);
						break;
					case DataProvider.Postgresql:
						command = GetCommand("SELECT nextval('seq_Exam')", connection);
						examId = Convert.ToInt64(command.ExecuteScalar());
						command.Dispose();

						examDateSql = examDate == null ? "now()" : "@ExamDate";
						command = GetCommand("INSERT INTO Exam (ExamID, OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
						                     "VALUES (@ExamId, @OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateSql + ", @Timezone)",
							connection);
						command.Parameters.AddWithValue("@ExamId", examId);
						break;
					case DataProvider.VistaDB:
						examDateSql = examDate == null ? "GETUTCDATE()" : "@ExamDate";
						command = GetCommand("INSERT INTO Exam (OrganizationID, LocationID, OnlineUserID, ProviderID, PatientID, ExamCategoryID, TemplateID, CustomTemplateID, Name, ProcedureCode, ExamDate, Timezone) " +
						                     "VALUES (@OrganizationId, @LocationId, @OnlineUserId, @ProviderId, @PatientId, @ExamCategoryId, @TemplateId, @CustomTemplateId, @Name, @ProcedureCode, " + examDateSql + ", @Timezone); SELECT @@IDENTITY;",
							connection);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				command.Parameters.AddWithValue("@OrganizationId", organizationId);
				command.Parameters.AddWithValue("@LocationId", locationId);
				command.Parameters.AddWithValue("@OnlineUserId", onlineUserId);
				command.Parameters.AddWithValue("@ProviderId", providerId);
				command.Parameters.AddWithValue("@PatientId", patientId);
				command.Parameters.AddWithValue("@ExamCategoryId", (short)examCategory);
				command.Parameters.AddWithValue("@TemplateId", (short)template);
				command.Parameters.AddWithValue("@CustomTemplateId", (object)customTemplateId ?? DBNull.Value);
				command.Parameters.AddWithValue("@Name", name);
				command.Parameters.AddWithValue("@ProcedureCode", procedureCode ?? (object)DBNull.Value);
				if (examDate != null)
				{
					command.Parameters.AddWithValue("@ExamDate", examDate.Value);
				}

				command.Parameters.AddWithValue("@Timezone", timezone);

				if (DataStore.DataProvider != DataProvider.VistaDB)
				{
					command.ExecuteNonQuery();
				}
				else
				{
					examId = Convert.ToInt64(command.ExecuteScalar());
				}

				command.Dispose();
				connection.Close();

				return examId;
			}
		}

		/// <summary>
		/// Returns the OrganizationId for the given ExamId
		/// </summary>
		public static int GetOrganizationIdForExam(long examId)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT OrganizationID FROM Exam WHERE ExamID = @ExamId", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);
					return (int)dataSet.Tables[0].Rows[0]["OrganizationID"];
				}
			}
		}

		/// <summary>
		/// Returns the PatientId for the given examId
		/// </summary>
		public static long GetPatientIdForExam(long examId)
		{
			using (var connection = GetConnection())
			using (var adapter = GetDataAdapter("SELECT PatientID FROM Exam WHERE ExamID = @ExamId", connection))
			{
				adapter.SelectCommand.Parameters.AddWithValue("@ExamId", examId);

				using (var dataSet = new DataSet())
				{
					adapter.Fill(dataSet);
					return (long)dataSet.Tables[0].Rows[0]["PatientID"];
				}
			}
		}

		public static void DeleteExam(long examId)
		{
			using (var connection = Exam.GetConnection())
			using (var command = Exam.GetCommand("DELETE FROM Exam WHERE ExamID = @ExamId", connection))
			{
				command.Parameters.AddWithValue("@ExamId", examId);

				connection.Open();
				command.ExecuteNonQuery();
				connection.Close();
			}
		}

		/// <summary>
		/// This was being stored in Table Exam for a long long time.  We drop it now, so just use this to get the data and move it to ExamImage/ExamSegment table as appropriate.
		/// </summary>
		public bool GetLegacyIsHiddenValue()
		{
			return (bool)DataRow["IsHidden"];
		}

		#endregion
	}
}
