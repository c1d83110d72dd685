/*
 * Office adds an organization, location, online user, provider, patient and one exam in that
 * order, each through its library Add method and each using the ids of the rows before it. The
 * fields keep those ids for the tests and for AddExam and AddImage, which reuse them. Organization
 * code and username get a new GUID, so repeated runs on the same database give different values.
 */
using System;
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Tests
{
    // Rows the data tests stand on, each made through the library's own Add methods.
    public class Seed
    {
        /// <summary>
        /// An int, while the other ids are long, matching what the Add methods return.
        /// </summary>
        public int OrganizationId;
        public long LocationId;
        public long OnlineUserId;
        public long ProviderId;
        public long PatientId;
        public long ExamId;

        public static Seed Office()
        {
            var seed = new Seed();
            seed.OrganizationId = Organization.AddOrganization("org" + Guid.NewGuid().ToString("N"), "Smile Dental");
            seed.LocationId = Location.AddLocation(seed.OrganizationId, "main", "Main Street", "Europe/Oslo");
            seed.OnlineUserId = OnlineUser.AddOnlineUser(seed.OrganizationId, "ann@example.com", "Ann", "Berg", "ann" + Guid.NewGuid().ToString("N"));
            seed.ProviderId = Provider.AddProvider(seed.OrganizationId, "Per", null, "Lie", "Dr.", "PL", false);
            seed.PatientId = Patient.AddPatient(seed.OrganizationId, "Kari", null, "Nordmann", null, null, null, "F", new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc));
            // The seed's first exam has no template; tests add further exams with AddExam.
            seed.ExamId = seed.AddExam(ExamCategory.IntraoralXray, Template.None, null);
            return seed;
        }

        public long AddExam(ExamCategory examCategory, Template template, long? customTemplateId)
        {
            return Exam.AddExam(OrganizationId, LocationId, OnlineUserId, ProviderId, PatientId, examCategory, "D0210", customTemplateId, template, "Exam", null, "Europe/Oslo");
        }

        public long AddImage(long examId, int[] toothNumbers, ImageCategory imageCategory = ImageCategory.DigitalSensor)
        {
            // The image path gets a new GUID on every call; sizes are fixed at 640x480 with a
            // 320x240 thumbnail, and the category defaults to DigitalSensor.
            return ExamImage.AddSingleExamImage(OrganizationId, LocationId, OnlineUserId, PatientId, examId, imageCategory,
                AcquisitionDevice.Simulation, Rotation.None, Format.Png, Format.Jpeg, Filter.None, null, "Europe/Oslo", toothNumbers,
                "{}", "images/" + Guid.NewGuid() + ".png", 640, 480, "hash", "thumbnails/t.jpg", 320, 240, true);
        }
    }
}
