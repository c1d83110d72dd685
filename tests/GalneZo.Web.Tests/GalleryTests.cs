/*
 * Exercises the Gallery page's handlers end to end through WebFixture's two hosted apps. Internal
 * uses numeric ids. External uses string ids that are mapped through the ExternalPatient and
 * ExternalOrganization tables. Every test first gets page data into its client's session, either
 * with SetPageData directly or through Login, because a handler called without it answers 500.
 * Results are checked both in the handlers' JSON and with Scalar's SQL against the database. Each
 * test picks its own organization and patient ids, so tests that share the class fixture don't see
 * each other's rows. Page, Login and AddExam are internal so that ImageTests can reuse them.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static GalneZo.Web.Tests.WebFixture;

namespace GalneZo.Web.Tests
{
    // Drives the real Program and Gallery page over HTTP, the way the page's script calls its handlers.
    public class GalleryTests : IClassFixture<WebFixture>
    {
        /// <summary>
        /// Handlers take dates as Unix milliseconds, here 1 May at midnight UTC. The four-year gap
        /// between the two values lets tests order exams and see a changed date reach
        /// ExamImage.AcquisitionDate as the year 2024.
        /// </summary>
        private static readonly long Y2020 = new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        private static readonly long Y2024 = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        private readonly WebFixture fixture;

        public GalleryTests(WebFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task SetPageDataFillsTheSessionAndAuditsThePageLoad()
        {
            // A freshly opened client has no page data yet, so this SetPageData call is the one
            // that fills the session.
            var client = await GalleryClient.Open(fixture.Internal);
            var app = await client.Json("SetPageData", Page("1001", "5001"));
            // Only the fixed prefix of the version string is asserted, because the text after it
            // varies.
            Assert.StartsWith("(01)00864058000302(10)", app.GetProperty("Version").GetString());
            Assert.Equal("US", app.GetProperty("CountryCode").GetString());
            // BuildDate must differ from the culture's short form of 1 January 2000, so a build
            // date left at that value fails the test.
            Assert.NotEqual(new DateTime(2000, 1, 1).ToShortDateString(), app.GetProperty("BuildDate").GetString());
            Assert.Equal(new[] { 5001L }, Ids(await client.Json("GetPatients")));
            // Exactly one audit row with action 26 and this text must be written for the single
            // page load.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Audit WHERE PatientID = 5001 AND AuditActionID = 26 AND AdditionalInfo = 'Gallery page loaded.'"));
            // The handler answers the database revision as a bare JSON number.
            Assert.Equal(25, (await client.Json("GetDatabaseRevision")).GetInt32());
        }

        [Fact]
        public async Task SetPageDataWithExternalIdsMapsThemAndThePatientIdsTranslate()
        {
            // The External app takes string ids. The internal numeric PatientID for the patient is
            // then looked up through ExternalPatient.
            var client = await Login(fixture.External, "ext-org", "ext-pat");
            var patientId = (long)Scalar("SELECT PatientID FROM ExternalPatient WHERE ExternalID = 'ext-pat'");
            Assert.Equal(1L, Scalar($"SELECT COUNT(*) FROM Audit WHERE PatientID = {patientId} AND AuditActionID = 26"));
            // Handlers on the External app accept the external patient id as patientId and answer
            // with the external OrganizationId.
            Assert.Equal("ext-org", (await client.Json("GetPatient", null, "patientId", "ext-pat")).GetProperty("OrganizationId").GetString());
            // The translation is checked both ways: from external to internal id here, and from
            // internal back to external in the next two calls.
            Assert.Equal(patientId, (await client.Json("GetInternalPatientId", null, "externalId", "ext-pat")).GetInt64());
            Assert.Equal("ext-pat", (await client.Json("GetPatientExternalId", null, "patientId", patientId.ToString())).GetString());
            Assert.Equal("ext-pat", (await client.Json("GetPatientExternalIds", null, "patientIds", patientId.ToString()))[0].GetString());
        }

        [Fact]
        public async Task PatientsAreAddedUpdatedAndFound()
        {
            var client = await Login(fixture.Internal, "1002");
            // AddPatientToDatabase binds its positional array in order and answers the new numeric
            // patient id.
            var added = (await client.Json("AddPatientToDatabase", new object[] { "Ada", null, "Lovelace", null, null, null, "F", Y2020 })).GetInt64();
            Assert.Equal("Lovelace", (await client.Json("GetPatient", null, "patientId", added.ToString())).GetProperty("LastName").GetString());
            // UpdatePatient takes its fields as query name/value pairs. Here it changes the last
            // name of the patient just added.
            await client.Json("UpdatePatient", null, "PatientId", added.ToString(), "OrganizationId", "1002", "FirstName", "Ada", "LastName", "Byron");
            Assert.Equal("Byron", (await client.Json("GetPatient", null, "patientId", added.ToString())).GetProperty("LastName").GetString());
            // UpdatePatient on an id that doesn't exist yet creates the patient and answers its id
            // as a string, which is why 5002 appears in GetPatients below.
            Assert.Equal("5002", (await client.Json("UpdatePatient", null, "PatientId", "5002", "OrganizationId", "1002", "FirstName", "Alan", "LastName", "Turing")).GetString());
            // GetPatients' order isn't asserted, so the ids are sorted before comparing.
            Assert.Equal(new[] { added, 5002L }, Ids(await client.Json("GetPatients")).OrderBy(id => id));
            // Partial first and last names find Ada Byron but not Alan Turing.
            Assert.Equal(new[] { added }, Ids(await client.Json("GetPatientsByFirstLast", new object[] { "Ad", "Byr" })));
            // An unknown patient answers an object whose PatientId is null rather than an error
            // status.
            Assert.Equal(JsonValueKind.Null, (await client.Json("GetPatient", null, "patientId", "9999")).GetProperty("PatientId").ValueKind);
        }

        [Fact]
        public async Task UpdateProviderAddsThenUpdatesTheProvider()
        {
            var client = await Login(fixture.Internal, "1003");
            // The first call creates provider 7003 and the second updates it. Both answer the id.
            foreach (var lastName in new[] { "Who", "House" })
            {
                Assert.Equal("7003", (await client.Json("UpdateProvider", null, "ProviderId", "7003", "OrganizationId", "1003", "LastName", lastName)).GetString());
            }

            // After the two calls the stored last name is the second one.
            Assert.Equal("House", Scalar("SELECT LastName FROM Provider WHERE ProviderID = 7003 AND OrganizationID = 1003"));
        }

        [Fact]
        public async Task ExamsAreAddedListedAndBrowsed()
        {
            var client = await Login(fixture.Internal, "1004", "5004");
            // AddExam creates the org's provider before the exam, so both exams here name provider
            // 1004.
            var older = await AddExam(client, "1004", "5004", "Older", Y2020);
            var newer = await AddExam(client, "1004", "5004", "Newer", Y2024);
            // Only the newer exam gets an image, which separates the handlers that count or need
            // images from those that don't.
            AddImage(newer, 5004);
            var patient = new[] { "patientId", "5004" };
            // GetAllExamsForView's order isn't asserted, so its ids are sorted.
            Assert.Equal(new[] { older, newer }, ExamIds(await client.Json("GetAllExamsForView", null, patient)).OrderBy(id => id));
            // Non-hidden exams come newest first: the 2024 exam, then the 2020 one.
            Assert.Equal(new[] { newer, older }, ExamIds(await client.Json("GetNonHiddenExamsForView", null, patient)));
            Assert.Equal(1, (await client.Json("GetNonHiddenExamsForPeek", null, patient))[0].GetProperty("ExamImageCount").GetInt32());
            // The claim-attachment list leaves out the older exam, which has no image.
            Assert.Equal(new[] { newer }, ExamIds(await client.Json("GetNonHiddenExamsForClaimAttachment", null, patient)));
            Assert.Equal(new[] { newer, older }, ExamIds(await client.Json("GetPatientExams", null, patient)));
            // Only the names are compared, after sorting, since the extract's order isn't
            // asserted.
            Assert.Equal(new[] { "Newer", "Older" }, (await client.Json("GetExtractExams", null, patient)).EnumerateArray().Select(e => e.GetProperty("Name").GetString()).OrderBy(n => n));
            var first = await client.Json("GetFirstExam", new object[] { "IntraoralXray", "5004" });
            // The first exam for this modality and patient is the newest, and it reports that
            // older exams exist.
            Assert.True(first.GetProperty("ExamId").GetInt64() == newer && first.GetProperty("HasOlderExams").GetBoolean());
            // GetNextExam steps from the given exam toward older ones. Going from newer lands on
            // older, which reports newer exams.
            var next = await client.Json("GetNextExam", new object[] { newer, "IntraoralXray", "5004" });
            Assert.True(next.GetProperty("ExamId").GetInt64() == older && next.GetProperty("HasNewerExams").GetBoolean());
            // GetPreviousExam steps back the other way, from older to newer.
            Assert.Equal(newer, (await client.Json("GetPreviousExam", new object[] { older, "IntraoralXray", "5004" })).GetProperty("ExamId").GetInt64());
        }

        [Fact]
        public async Task ExamSettersChangeTheExamAndItsImages()
        {
            var client = await Login(fixture.Internal, "1005", "5005");
            var exam = await AddExam(client, "1005", "5005", "Bitewings", Y2020);
            // The second exam stays with the patient throughout, as the contrast for the deleted
            // and moved exam.
            var other = await AddExam(client, "1005", "5005", "Pano", Y2020);
            var image = AddImage(exam, 5005);
            // SetExamDate also rewrites the acquisition date of the exam's images, which the year
            // check below relies on.
            await client.Json("SetExamDate", new object[] { exam, Y2024, "5005" });
            await client.Json("SetExamName", new object[] { exam, "Renamed", "5005" });
            var extract = (await client.Json("GetExtractExams", null, "patientId", "5005")).EnumerateArray().Single(e => e.GetProperty("ExamId").GetInt64() == exam);
            Assert.Equal(Y2024, extract.GetProperty("ExamDate").GetInt64());
            Assert.Equal("Renamed", extract.GetProperty("Name").GetString());
            Assert.Equal(2024, ((DateTime)Scalar($"SELECT AcquisitionDate FROM ExamImage WHERE ExamImageID = {image}")).Year);
            // Deleting the exam removes it from the non-hidden ids, leaving only the other exam.
            await client.Json("SetExamIsDeleted", new object[] { exam, true, "5005" });
            // The handler answers one id array per requested patient, so [0] is patient 5005's
            // list.
            Assert.Equal(new[] { other }, Ids((await client.Json("GetPatientsNonHiddenExamIds", null, "patientIds", "5005"))[0]));
            // Patient 5006 doesn't exist yet. SetExamPatient is expected to create it in
            // organization 1005 and move the exam and the listed other exams to it.
            var patient = new { PatientId = "5006", OrganizationId = "1005", FirstName = "New", LastName = "Owner" };
            await client.Json("SetExamPatient", new object[] { exam, new[] { other }, patient });
            // With two patientIds the answer has two arrays, and [1] is 5006's list, holding both
            // moved exams.
            Assert.Equal(new[] { exam, other }, Ids((await client.Json("GetPatientsExamIds", null, "patientIds", "5005", "patientIds", "5006"))[1]).OrderBy(id => id));
            // The exam's images follow the exam to the new patient.
            Assert.Equal(5006L, Scalar($"SELECT PatientID FROM ExamImage WHERE ExamImageID = {image}"));
            // SetExamsPatient moves only the listed exam back, so the other exam stays with 5006.
            await client.Json("SetExamsPatient", new object[] { new[] { exam }, "5005" });
            Assert.Equal(new[] { exam }, Ids((await client.Json("GetPatientsExamIds", null, "patientIds", "5005"))[0]));
            Assert.Equal(5005L, Scalar($"SELECT PatientID FROM ExamImage WHERE ExamImageID = {image}"));
        }

        [Fact]
        public async Task AddAuditWritesTheNamedAction()
        {
            var client = await Login(fixture.Internal, "1006", "5007");
            // AddAudit takes the action by name. ExamPrinted is expected to be stored as action
            // 23, which Scalar reads back as a short.
            await client.Json("AddAudit", new object[] { "5007", "ExamPrinted", "Printed." });
            Assert.Equal((short)23, Scalar("SELECT AuditActionID FROM Audit WHERE PatientID = 5007 AND AdditionalInfo = 'Printed.'"));
        }

        [Fact]
        public async Task HealthReportsTheVersion()
        {
            // /health needs no session. It answers JSON whose Description is the version of the
            // assembly holding BasePageModel.
            var health = JsonDocument.Parse(await fixture.Internal.CreateClient().GetStringAsync("/health")).RootElement;
            Assert.Equal("Healthy", health.GetProperty("Status").GetString());
            Assert.Equal(typeof(GalneZo.AspNet.BasePageModel).Assembly.GetName().Version.ToString(), health.GetProperty("Description").GetString());
        }

        [Fact]
        public async Task HandlerWithoutSessionFailsAndTheAppAnswersOn()
        {
            var client = await GalleryClient.Open(fixture.Internal);
            // Without SetPageData the handler fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.Post("GetPatients")).StatusCode);
            // The same client still gets 200 from /health, so one failed handler leaves the app
            // serving.
            Assert.Equal(HttpStatusCode.OK, (await client.Get("/health")).StatusCode);
        }

        [Fact]
        public async Task PatientOfAnotherOrganizationIsForbidden()
        {
            var client = await Login(fixture.Internal, "1008", "5008");
            // SetPageData with organization 1009 and no patient switches this client's session to
            // that tenant.
            await client.Json("SetPageData", Page("1009"));
            // Patient 5008 belongs to 1008, so the switched session is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("GetPatient", null, "patientId", "5008")).StatusCode);
        }

        [Fact]
        public async Task SetExamPatientWithAnotherOrganizationsExamOrPatientIsForbidden()
        {
            // The other organization's exam is made through its own client, so this test's client
            // never held that tenant.
            var theirs = await AddExam(await Login(fixture.Internal, "1010", "5010"), "1010", "5010", "Theirs", Y2020);
            var client = await Login(fixture.Internal, "1011", "5011");
            var mine = await AddExam(client, "1011", "5011", "Mine", Y2020);
            var patient = new { PatientId = "5011", OrganizationId = "1011", FirstName = "Pat", LastName = "Smith" };
            // Moving one's own exam together with another organization's exam is refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("SetExamPatient", new object[] { mine, new[] { theirs }, patient })).StatusCode);
            // The refused call leaves the other organization's exam with its own patient.
            Assert.Equal(5010L, Scalar($"SELECT PatientID FROM Exam WHERE ExamID = {theirs}"));
            var elsewhere = new { PatientId = "5012", OrganizationId = "1010", FirstName = "New", LastName = "Owner" };
            // A target patient in another organization is refused too, even with no other exams
            // listed, and that patient is not created.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("SetExamPatient", new object[] { mine, new long[0], elsewhere })).StatusCode);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Patient WHERE PatientID = 5012"));
        }

        [Fact]
        public async Task PatientAndProviderAreNotPutIntoAnotherOrganization()
        {
            var client = await Login(fixture.Internal, "1012", "5013");
            // Updating a patient or provider with a different OrganizationId than the session's is
            // refused, whether the record already exists (patient 5013) or not (provider 7012).
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("UpdatePatient", null, "PatientId", "5013", "OrganizationId", "1013", "FirstName", "Pat", "LastName", "Moved")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("UpdateProvider", null, "ProviderId", "7012", "OrganizationId", "1013", "LastName", "Who")).StatusCode);
            // Neither call left any row in organization 1013.
            Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM Patient WHERE OrganizationID = 1013) + (SELECT COUNT(*) FROM Provider WHERE OrganizationID = 1013)"));
        }

        [Fact]
        public async Task SetPageDataWithAnotherOrganizationsPatientFailsAndLeavesIt()
        {
            await Login(fixture.Internal, "1014", "5015");
            // A new client holds no session, so its SetPageData below must stand on its own.
            var client = await GalleryClient.Open(fixture.Internal);
            // Page data that claims an existing patient for another organization fails with 500
            // instead of moving that patient.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.Post("SetPageData", Page("1015", "5015"))).StatusCode);
            // Scalar returns OrganizationID as an int here, unlike COUNT(*) which comes back as a
            // long.
            Assert.Equal(1014, Scalar("SELECT OrganizationID FROM Patient WHERE PatientID = 5015"));
            await Login(fixture.External, "ext-org-a", "ext-pat-a");
            client = await GalleryClient.Open(fixture.External);
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.Post("SetPageData", Page("ext-org-b", "ext-pat-a"))).StatusCode);
            // On the External app the patient likewise stays joined to its first external
            // organization.
            Assert.Equal("ext-org-a", Scalar("SELECT o.ExternalID FROM ExternalPatient p JOIN Patient USING (PatientID) JOIN ExternalOrganization o USING (OrganizationID) WHERE p.ExternalID = 'ext-pat-a'"));
        }

        // The page data of a tenant whose organization, location and user all carry the id org.
        internal static object[] Page(string org, string patient = null) => new object[]
        {
            new { OrganizationId = org, Alias = "o" + org, Name = "Org " + org },
            new { LocationId = org, OrganizationId = org, Alias = "l" + org, Name = "Location", Timezone = "America/New_York" },
            new { OnlineUserId = org, OrganizationId = org, Email = "user@example.test", FirstName = "Una", LastName = "User", Username = "una" },
            patient == null ? null : new { PatientId = patient, OrganizationId = org, FirstName = "Pat", LastName = "Smith", DateOfBirth = Y2020 },
        };

        internal static async Task<GalleryClient> Login(WebApplicationFactory<Program> factory, string org, string patient = null)
        {
            // Each Login opens a new client, so the page data it sets belongs to that client's
            // session only.
            var client = await GalleryClient.Open(factory);
            await client.Json("SetPageData", Page(org, patient));
            return client;
        }

        // Adds the org's provider (its id is the org's) and an intraoral exam for the patient.
        internal static async Task<long> AddExam(GalleryClient client, string org, string patient, string name, long date)
        {
            // Provider ids equal the org id, so repeated AddExam calls for one org update the same
            // provider rather than adding more.
            await client.Json("UpdateProvider", null, "ProviderId", org, "OrganizationId", org, "LastName", "Doc");
            // The first element names the provider created above. The exam is added for the given
            // patient, and the handler answers the new exam id.
            return (await client.Json("AddExamToDatabase", new object[] { org, "IntraoralXray", "D0210", null, "FmxEighteen", name, date, patient })).GetInt64();
        }

        /// <summary>
        /// Inserts an image row straight into the database, with no file behind it. Organization,
        /// location, user, date and timezone are copied from the exam, while the patient id is
        /// given separately. ToothNumbers is '3' and the other columns take fixed values. RETURNING
        /// hands back the new ExamImageID.
        /// </summary>
        private static long AddImage(long exam, long patient) => (long)Scalar(
            "INSERT INTO ExamImage (ExamImageID, OrganizationID, LocationID, OnlineUserID, PatientID, ExamID, ImageCategoryID, AcquisitionDeviceID, RotationID, Image_FormatID, Thumbnail_FormatID, FilterID, AcquisitionDate, Timezone, ToothNumbers, AcquisitionDeviceAttributes, ImagePath, ImageWidth, ImageHeight, ImageHash, ThumbnailPath, ThumbnailWidth, ThumbnailHeight, IsGrayscale) " +
            $"SELECT nextval('seq_ExamImage'), OrganizationID, LocationID, OnlineUserID, {patient}, ExamID, 1, 1, 1, 1, 1, 1, ExamDate, Timezone, '3', '', 'i.png', 8, 8, 'h', 't.png', 4, 4, true FROM Exam WHERE ExamID = {exam} RETURNING ExamImageID");

        /// <summary>
        /// Reads a JSON array of bare numbers as longs, such as patient ids or one per-patient
        /// array of exam ids.
        /// </summary>
        private static long[] Ids(JsonElement array) => array.EnumerateArray().Select(e => e.GetInt64()).ToArray();

        /// <summary>
        /// Reads ExamId from each object of a JSON array, keeping the handler's order.
        /// </summary>
        private static long[] ExamIds(JsonElement array) => array.EnumerateArray().Select(e => e.GetProperty("ExamId").GetInt64()).ToArray();
    }
}
