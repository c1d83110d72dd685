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

    // The exam model of the web app with the count of its images in the offline database.
    public class OfflineExam : ExamData
    {
        public int OfflineImageCount { get; set; }
    }

    // The image model of the web app, as the offline database holds it.
    public class OfflineImage : ImageData
    {
    }
}
