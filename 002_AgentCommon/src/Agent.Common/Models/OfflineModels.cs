using GalneZo.Common.Models;

namespace Agent.Common.Models
{
    public class OfflineInfo
    {
        public string CountryCode { get; set; }
        public string ToothNotation { get; set; }
        public string Timezone { get; set; }
    }

    public class OfflinePatient
    {
        public long PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DateOfBirth { get; set; }
        public int OfflineImageCount { get; set; }
    }

    public class OfflineExam
    {
        public long ExamId { get; set; }
        public string Category { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public int OfflineImageCount { get; set; }
    }

    // The image model of the web app, as the offline database holds it.
    public class OfflineImage : ImageData
    {
    }
}
