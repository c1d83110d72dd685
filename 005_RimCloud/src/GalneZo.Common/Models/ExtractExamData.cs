/*
 * Flat exam record with no constructor logic. Unlike ExamData, it keeps ids numeric and holds
 * CustomTemplateId rather than a nested template object.
 */
namespace GalneZo.Common.Models
{
    public class ExtractExamData
    {
        public long ExamId { get; set; }
        public int OrganizationId { get; set; }
        public long OnlineUserId { get; set; }
        public long ProviderId { get; set; }
        public long PatientId { get; set; }
        public long? CustomTemplateId { get; set; }
        public string Category { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public bool IsDeleted { get; set; }
    }
}
