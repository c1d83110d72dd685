/*
 * Each test gets a new temp folder holding a fresh database file: the constructor creates it,
 * points the static DataStore at it and runs Schema.sql, and Dispose clears pools, points
 * DataStore back at PostgreSQL and deletes the folder. Office adds rows with fixed ids 7, 70, 700,
 * 7000 and 70000, which AddExam and AddImage build on. xUnit makes a new instance for each test,
 * so every test starts on an empty file.
 */
using System;
using System.IO;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    // The offline jobs on a new GalneZo.vdb6 (the VistaDB stand-in) that the agent's /Sync and offline-mode tests do not take: in the "Database" collection, since DataStore is static.
    [Collection("Database")]
    public class VistaDbTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps each instance's file apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vdb-" + Guid.NewGuid().ToString("N"));

        public VistaDbTests()
        {
            Directory.CreateDirectory(_folder);
            DataStore.CreateVistaDbDatabase(Path.Combine(_folder, "GalneZo.vdb6"));
            DataStore.SetConnectionString($"Data Source={_folder}/GalneZo.vdb6;Pooling=true;Open Mode=SingleProcessReadWrite", DataProvider.VistaDB);
            DataStore.RunSqlScript(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
        }

        public void Dispose()
        {
            // Clearing pools first releases pooled connections that may keep the file open, which
            // could make the folder deletion fail.
            DataStore.ClearConnectionPools();
            // Restores PostgreSQL for the other classes in the collection.
            DatabaseFixture.UsePostgresql();
            Directory.Delete(_folder, true);
        }

        // The rows the offline page data gives, with the ids the outside system gives.
        private static void Office()
        {
            // Ids are passed in explicitly, and each row refers to the ids of the rows above it.
            Organization.AddOrganization(7, "smile", "Smile Dental");
            Location.AddLocation(70, 7, "main", "Main Street", "Europe/Oslo");
            OnlineUser.AddOnlineUser(700, 7, "ann@example.com", "Ann", "Berg", "ann");
            Provider.AddProvider(7000, 7, "Per", null, "Lie", "Dr.", "PL", false);
            Patient.AddPatient(70000, 7, "Kari", null, "Nordmann", null, null, null, "F", new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc));
        }

        private static long AddExam()
        {
            return Exam.AddExam(7, 70, 700, 7000, 70000, ExamCategory.IntraoralXray, "D0210", null, Template.None, "Exam", null, "Europe/Oslo");
        }

        private static long AddImage(long examId)
        {
            return ExamImage.AddSingleExamImage(7, 70, 700, 70000, examId, ImageCategory.DigitalSensor, AcquisitionDevice.Simulation, Rotation.None,
                Format.Png, Format.Jpeg, Filter.None, null, "Europe/Oslo", new[] { 11, 12 }, "{}", "images/a.png", 640, 480, "hash", "thumbnails/a.jpg", 320, 240, true);
        }

        [Fact]
        public void Page_data_rows_are_added_with_given_ids_updated_and_read()
        {
            Office();
            Provider.AddProvider(7001, 7, "Old", null, "Doc", null, "OD", false);
            Location.UpdateLocation(70, 7, "north", "North Street", "UTC");
            Provider.UpdateProvider(7000, 7, "Per", "M", "Lie", "Dr.", "PL", true);

            Assert.True(Organization.DoesOrganizationExist(7));
            // With 7 as the only organization it is the first; on an empty file the call returns
            // -1.
            Assert.Equal(7, Organization.GetFirstOrganization());
            Assert.Equal("Smile Dental", new OrganizationData(7, false).Name);
            var location = new LocationData(70, false);
            // The organization id comes back from LocationData as the string "7".
            Assert.Equal(("7", "North Street", "UTC"), (location.OrganizationId, location.Name, location.Timezone));
            Assert.Equal("ann", new OnlineUserData(700, false).Username);
            Assert.True(new ProviderData(7000, false).IsHidden);
            // Provider 7000 was updated to hidden, leaving 7001 as the only visible one.
            Assert.Equal(new[] { 7001L }, Provider.GetNonHiddenProvidersForOrganization(7));
            Assert.Equal(7, Provider.GetOrganizationIdForProvider(7001));
        }

        // The rows the web app adds when the ids are the outside system's (EnableExternalIDs), on an empty file.
        [Fact]
        public void Rows_are_added_without_ids()
        {
            Assert.Equal(-1, Organization.GetFirstOrganization());
            var organizationId = Organization.AddOrganization("smile", "Smile Dental");
            var locationId = Location.AddLocation(organizationId, "main", "Main Street", "Europe/Oslo");
            var onlineUserId = OnlineUser.AddOnlineUser(organizationId, "ann@example.com", "Ann", "Berg", "ann");
            var providerId = Provider.AddProvider(organizationId, "Per", null, "Lie", "Dr.", "PL", false);
            var patientId = Patient.AddPatient(organizationId, "Kari", null, "Nordmann", "F", null);

            Assert.Equal((organizationId, locationId, onlineUserId, providerId), (Organization.GetFirstOrganization(), Location.GetFirstLocation(), OnlineUser.GetFirstOnlineUser(), Provider.GetFirstProvider()));
            Assert.Equal(new[] { patientId }, Patient.GetPatientsByOrganizationId(organizationId));
            // A second organization gets a different generated id.
            Assert.NotEqual(organizationId, Organization.AddOrganization("north", "North Dental"));
        }

        [Fact]
        public void Patients_are_added_found_and_updated()
        {
            Office();
            var patientId = Patient.AddPatient(7, "Øystein", null, "Ødegård", null, null, null, "M", null);
            Patient.UpdatePatient(patientId, 7, "Øystein", "Jon", "Ødegård", null, "Mr", null, "M", new DateTime(2001, 2, 3, 0, 0, 0, DateTimeKind.Utc));
            ExternalPatient.AddExternalPatient("pat-1", 70000);

            // Without an id argument AddPatient generates one, which differs from 70000.
            Assert.NotEqual(70000, patientId);
            Assert.Equal("Jon", new Patient(patientId).MiddleName);
            // DateOfBirth is returned as epoch milliseconds, so the expected date is converted the
            // same way.
            Assert.Equal(new DateTime(2001, 2, 3, 0, 0, 0, DateTimeKind.Utc).ToEpochMilliseconds(), new PatientData(patientId, false).DateOfBirth);
            // "øDE" matches "Ødegård", so the search ignores case for letters outside ASCII too.
            Assert.Equal(new[] { patientId }, Patient.GetPatientsForOrganizationByQuery(7, "øDE"));
            Assert.Equal(70000, ExternalPatient.GetInternalId("pat-1"));
            // Patient 70000 is linked through "pat-1", so with page 1 of size 10 only the new
            // patient is unlinked.
            Assert.Equal(new[] { patientId }, Patient.GetUnlinkedPatientsByOrganizationId(7, 1, 10));
        }

        [Fact]
        public void Custom_filter_levels_and_volume_workups_are_added_found_and_deleted()
        {
            Office();
            var imageId = AddImage(AddExam());
            var levelId = ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(7, 70, imageId, 42);
            var workupId = VolumeWorkup.AddVolumeWorkup(7, 70, imageId, "Implant", "{}");

            // The out value gives the id found for the image, which must be the one just added.
            Assert.True(ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out var foundLevelId));
            Assert.Equal(levelId, foundLevelId);
            Assert.Equal(42, new ExamImageCustomFilterLevel(levelId).FilterLevel);
            Assert.Equal(new[] { workupId }, VolumeWorkup.GetVolumeWorkupsByExamImageId(imageId));

            ExamImageCustomFilterLevel.DeleteExamImageCustomFilterLevel(levelId);
            VolumeWorkup.DeleteVolumeWorkup(workupId);
            Assert.False(ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out _));
            Assert.Empty(VolumeWorkup.GetVolumeWorkupsByExamImageId(imageId));
        }

        [Fact]
        public void Audits_are_added_and_deleted_for_a_patient()
        {
            Office();
            var auditId = Audit.AddAudit(7, 70, 700, 70000, AuditAction.PatientImagesViewed, "UTC", "Gallery page loaded.");

            // A five-minute window either side of now allows for clock drift and slow runs.
            Assert.InRange(new Audit(auditId).AuditDate, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
            Assert.Equal(1, Audit.GetAuditsByPatientIdCount(70000, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, null, null));
            Audit.DeleteAuditsForPatient(70000);
            // Deleting the patient's audits brings the same count down from 1 to 0.
            Assert.Equal(0, Audit.GetAuditsByPatientIdCount(70000, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, null, null));
        }

        // Acquisition dates are stored in UTC and compared with the UTC date, whatever the machine's time zone.
        [Fact]
        public void The_dashboard_today_query_compares_utc_acquisition_dates_with_the_utc_date()
        {
            Office();
            var imageId = AddImage(AddExam());

            // The image added just now is the only one the query returns for this patient.
            Assert.Equal(new[] { imageId }, ExamImage.GetDashboardTodayImagesForPatient(70000));
        }
    }
}
