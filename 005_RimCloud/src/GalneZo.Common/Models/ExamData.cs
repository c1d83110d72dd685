/*
 * Builds the transfer form of an exam from the Exam entity for an id. Ids become strings, internal
 * or external depending on useExternalIds, and the exam date becomes epoch milliseconds. A custom
 * template is nested when the exam uses one. The protected constructor takes an already built Exam
 * so derived classes can reuse the same mapping.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamData
    {
        public long ExamId { get; set; }
        public string OrganizationId { get; set; }
        public string OnlineUserId { get; set; }
        public string ProviderId { get; set; }
        public string PatientId { get; set; }
        public string Category { get; set; }
        public CustomTemplateData CustomTemplate { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public string Timezone { get; set; }
        public bool IsDeleted { get; set; }

        public ExamData()
        {
        }

        public ExamData(long examId, bool useExternalIds) : this(new Exam(examId), useExternalIds)
        {
        }

        protected ExamData(Exam exam, bool useExternalIds)
        {
            ExamId = exam.ExamId;
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(exam.OrganizationId) : exam.OrganizationId.ToString();
            OnlineUserId = useExternalIds ? ExternalOnlineUser.GetExternalId(exam.OnlineUserId) : exam.OnlineUserId.ToString();
            ProviderId = useExternalIds ? ExternalProvider.GetExternalId(exam.ProviderId) : exam.ProviderId.ToString();
            PatientId = useExternalIds ? ExternalPatient.GetExternalId(exam.PatientId) : exam.PatientId.ToString();
            Category = exam.ExamCategory.ToString();
            ProcedureCode = exam.ProcedureCode;
            Template = exam.Template.ToString();
            Name = exam.Name;
            // ToEpochMilliseconds treats the stored DateTime as UTC and truncates to whole
            // milliseconds; Timezone is kept as a separate string.
            ExamDate = exam.ExamDate.ToEpochMilliseconds();
            Timezone = exam.Timezone;
            IsDeleted = exam.IsDeleted;
            // A Custom template requires CustomTemplateId. The ! only silences the nullable
            // warning, so a missing id throws InvalidOperationException from Value. Every other
            // template leaves CustomTemplate null.
            CustomTemplate = exam.Template == DataAccess.Template.Custom ? new CustomTemplateData(exam.CustomTemplateId!.Value, useExternalIds) : null;
        }
    }
}
