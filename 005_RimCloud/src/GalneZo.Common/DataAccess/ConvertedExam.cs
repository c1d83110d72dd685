/*
 * Exposes one ConvertedExam row as typed read-only properties, linking an internal organization,
 * patient and exam to the ExternalID and ExternalSystemID it was converted from, with the exam and
 * conversion dates marked as UTC.
 */
using System;
using System.Data;
using System.Data.Common;
using VistaDB.DDA;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public class ConvertedExam : TableRowBase
    {
        public ConvertedExam(long id)
            : base(id)
        {
        }

        public long ConvertedExamId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long PatientId => (long)DataRow["PatientID"];

        public long ExamId => (long)DataRow["ExamID"];

        /// <summary>
        /// Convert.ToInt16 converts whatever integral type the provider returns before the enum
        /// cast.
        /// </summary>
        public ExamCategory ExamCategory => (ExamCategory)Convert.ToInt16(DataRow["ExamCategoryID"]);

        public DateTime ExamDate => DateTime.SpecifyKind((DateTime)DataRow["ExamDate"], DateTimeKind.Utc);

        public string ExternalId => (string)DataRow["ExternalID"];

        public string ExternalSystemId => (string)DataRow["ExternalSystemID"];

        public DateTime ConversionDate => DateTime.SpecifyKind((DateTime)DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override String TableName => "ConvertedExam";

        protected override String PrimaryKeyName => "ConvertedExamID";
    }
}
