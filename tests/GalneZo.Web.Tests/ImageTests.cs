/*
 * Tests image upload and serving, image queries, per-image edits and records, custom templates,
 * favorites, volume workups, AI credentials and static file routes over HTTP against WebFixture's
 * apps. GalleryTests' Login, Page and AddExam set up a tenant and an exam. Images are then added
 * with AddSingleImageToDatabase, using the positional array built by Image. Most checks compare id
 * lists in the exact order the handler answers, so the expected order is part of each check. Each
 * test keeps its own organization and patient ids, so tests sharing the fixture stay apart.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static GalneZo.Web.Tests.GalleryTests;
using static GalneZo.Web.Tests.WebFixture;

namespace GalneZo.Web.Tests
{
    // Images, their records, templates, favorites, workups and AI credentials over HTTP, the way the page's script calls them.
    public class ImageTests : IClassFixture<WebFixture>
    {
        /// <summary>
        /// Unix milliseconds for 1 May 2020 at midnight UTC. Adding 1 or 2 to it gives images
        /// distinct, ordered acquisition dates.
        /// </summary>
        private static readonly long Y2020 = new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        /// <summary>
        /// The image and thumbnail bytes differ in their last bytes, so a served body shows which
        /// of the two files came back.
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        private static readonly byte[] Thumb = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 4 };
        private readonly WebFixture fixture;

        public ImageTests(WebFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task UploadedImageIsRecordedAndServed()
        {
            var client = await Login(fixture.Internal, "1101", "5101");
            var exam = await AddExam(client, "1101", "5101", "Upload", Y2020);
            // The arguments are the image and thumbnail content types and the patient. The answer
            // gives the HTTP method, a Guid for the upload and the URLs to post to.
            var upload = await client.Json("GetFileUploadParameters", new object[] { "image/png", "image/png", "5101" });
            Assert.Equal("POST", upload.GetProperty("Method").GetString());
            var guid = upload.GetProperty("Guid").GetString();
            var http = fixture.Internal.CreateClient();
            // The first URL takes both files in one multipart post, as built by Files.
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(upload.GetProperty("Urls")[0].GetString(), Files(Png, Thumb))).StatusCode);
            // The database record is tied to the uploaded files through the same Guid.
            var single = (await client.Json("AddSingleImageToDatabase", Image(guid, exam, "5101"))).GetInt64();
            // The template record reuses that Guid too, so both records point at the same uploaded
            // files. The test then expects template index 2 and a mirrored image.
            var template = (await client.Json("AddTemplateImageToDatabase", new object[] { guid, "image/png", "image/png", exam, "DigitalSensor", "Simulation", "None", true, false, "None", Y2020, new[] { 3 }, "", 8, 8, "h", 4, 4, 2, true, "5101" })).GetInt64();
            Assert.Equal(2, Scalar($"SELECT TemplateIndex FROM ExamImage WHERE ExamImageID = {template} AND IsMirrored"));
            // GetExamImageSrc answers the site-relative /Image route for the record, not the file
            // path.
            Assert.Equal($"/Image?Id={single}", (await client.Json("GetExamImageSrc", null, "examImageId", single.ToString())).GetString());
            var image = await http.GetAsync($"/Image?Id={single}");
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            // The image is served as stored, with a PNG media type and no content encoding.
            Assert.Empty(image.Content.Headers.ContentEncoding);
            Assert.Equal(Png, await image.Content.ReadAsByteArrayAsync());
            // The template record's thumbnail is the uploaded Thumb bytes, because it shares the
            // Guid.
            Assert.Equal(Thumb, await http.GetByteArrayAsync($"/Thumbnail?Id={template}"));
            var request = new HttpRequestMessage(HttpMethod.Get, $"/Thumbnail?Id={single}");
            // The Last-Modified of the image response is sent back as If-Modified-Since on the
            // same record's thumbnail.
            request.Headers.IfModifiedSince = image.Content.Headers.LastModified;
            // The thumbnail answers 304 because it is no newer than that date.
            Assert.Equal(HttpStatusCode.NotModified, (await http.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task UploadWithoutItsThumbnailIsRefused()
        {
            var client = await Login(fixture.Internal, "1102", "5102");
            var upload = await client.Json("GetFileUploadParameters", new object[] { "image/png", "image/png", "5102" });
            // The post carries only the image part, with no thumbnail.
            var content = new MultipartFormDataContent { { new ByteArrayContent(Png), "image", "image.png" } };
            // A post without the thumbnail part is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Internal.CreateClient().PostAsync(upload.GetProperty("Urls")[0].GetString(), content)).StatusCode);
        }

        [Fact]
        public async Task ImageQueriesSelectByExamPatientStateAndTeeth()
        {
            var client = await Login(fixture.Internal, "1103", "5103");
            var exam = await AddExam(client, "1103", "5103", "Queries", Y2020);
            // This image is dated now, the hidden one Y2020 and the deleted one Y2020 + 1, so the
            // three have distinct dates that fix the sort orders below.
            var shown = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5103", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))).GetInt64();
            var hidden = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5103", Y2020, true, false))).GetInt64();
            var deleted = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5103", Y2020 + 1, false, true))).GetInt64();
            var examId = new[] { "examId", exam.ToString() };
            var patient = new[] { "patientId", "5103" };
            var all = await client.Json("GetAllImages", null, examId);
            // GetAllImages includes hidden and deleted images and orders by acquisition date
            // ascending: hidden (Y2020), deleted (Y2020 + 1), then shown (now). That differs from
            // the insertion order shown, hidden, deleted.
            Assert.Equal(new[] { hidden, deleted, shown }, ImageIds(all));
            // Each entry carries a /Thumbnail route for its record.
            Assert.Equal($"/Thumbnail?Id={shown}", all[2].GetProperty("ThumbnailSrc").GetString());
            Assert.Equal(new[] { hidden, deleted, shown }, ImageIds(await client.Json("GetExamImages", null, examId)));
            Assert.Equal(new[] { deleted }, ImageIds(await client.Json("GetAllDeletedImages", null, examId)));
            Assert.Equal(new[] { hidden }, ImageIds(await client.Json("GetAllHiddenImages", null, examId)));
            Assert.Equal(new[] { hidden, shown }, ImageIds(await client.Json("GetNonDeletedImagesForExam", null, examId)));
            Assert.Equal(new[] { shown }, ImageIds(await client.Json("GetNonHiddenNonDeletedImagesForExam", null, examId)));
            // Asking by id returns the images asked for, deleted ones included.
            Assert.Equal(new[] { shown, deleted }, ImageIds(await client.Json("GetImagesByImagesId", null, "imageIds", shown.ToString(), "imageIds", deleted.ToString())));
            // By patient the order is newest first: shown (now), deleted (Y2020 + 1), hidden
            // (Y2020).
            Assert.Equal(new[] { shown, deleted, hidden }, ImageIds(await client.Json("GetImagesByPatientId", null, patient)));
            // GetPatientImages drops the deleted image but keeps the hidden one.
            Assert.Equal(new[] { shown, hidden }, ImageIds(await client.Json("GetPatientImages", null, patient)));
            // Peek for tooth 3, the default tooth Image gives every image here, keeps hidden
            // images and leaves out the deleted one.
            Assert.Equal(new[] { shown, hidden }, ImageIds(await client.Json("GetAllImagesForPeek", new object[] { new[] { 3 }, "5103" })));
            // With both flags false and no teeth, the dashboard answers only the image that is
            // neither hidden nor deleted.
            Assert.Equal(new[] { shown }, ImageIds(await client.Json("GetImagesForDashboard", new object[] { "5103", false, false, new int[0] })));
        }

        [Fact]
        public async Task PeekAndDashboardMatchWholeToothNumbersAndPeekWithoutTeethShowsTheMouthImages()
        {
            var client = await Login(fixture.Internal, "1110", "5110");
            var exam = await AddExam(client, "1110", "5110", "Teeth", Y2020);
            // The teeth are chosen so that 13 contains the digit 1. A match on text instead of on
            // whole numbers would wrongly pull this image in for tooth 1.
            var canine = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5110", Y2020, teeth: new[] { 13 }))).GetInt64();
            var molar = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5110", Y2020 + 1, teeth: new[] { 1, 2 }))).GetInt64();
            // A panoramic image with no teeth stands for the whole mouth.
            var mouth = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5110", Y2020 + 2, category: "Panoramic", teeth: new int[0]))).GetInt64();
            // Tooth 1 matches the molar image (1, 2) and the whole-mouth panoramic, but not 13.
            // The newest comes first, so the panoramic (Y2020 + 2) leads.
            Assert.Equal(new[] { mouth, molar }, ImageIds(await client.Json("GetAllImagesForPeek", new object[] { new[] { 1 }, "5110" })));
            // Peek with no teeth answers only the whole-mouth image.
            Assert.Equal(new[] { mouth }, ImageIds(await client.Json("GetAllImagesForPeek", new object[] { new int[0], "5110" })));
            // With the third argument true, the dashboard filters by the given teeth and matches
            // whole numbers. Tooth 1 finds only the molar image, and tooth 13 in the next check
            // finds only the canine.
            Assert.Equal(new[] { molar }, ImageIds(await client.Json("GetImagesForDashboard", new object[] { "5110", false, true, new[] { 1 } })));
            Assert.Equal(new[] { canine }, ImageIds(await client.Json("GetImagesForDashboard", new object[] { "5110", false, true, new[] { 13 } })));
        }

        [Fact]
        public async Task ImageEditsAreStored()
        {
            var client = await Login(fixture.Internal, "1104", "5104");
            var exam = await AddExam(client, "1104", "5104", "Edits", Y2020);
            var id = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5104"))).GetInt64();
            // The setters run in sequence, and later ones overwrite fields set earlier. Rotation
            // ends as Rotate180 from SetImageTemplateIndexTransformation, overriding the earlier
            // Rotate90. Filter stays ForPerio, and template index 5 becomes 6. Annotations,
            // measurements and calibration end as a4, m4, c4 with 3 and 0.2, taken from the
            // dedicated setters that run last.
            await client.Json("SetImageAdditionalData", new object[] { id, true, false, (short)1, true, 1.5, 10, "a1", "m1", "c1", 2.0, 0.1, "5104" });
            await client.Json("SetImageOneClick", new object[] { id, "Rotate90", "ForPerio", false, true, (short)2, false, "a2", "m2", "c2", "5104" });
            await client.Json("SetImageTemplateIndexTransformation", new object[] { id, 5, "Rotate180", false, true, "a3", "m3", "c3", "5104" });
            await client.Json("SetImageAnnotations", new object[] { id, "a4", "5104" });
            await client.Json("SetImageMeasurements", new object[] { id, "m4", "5104" });
            await client.Json("SetImageCalibration", new object[] { id, "c4", 3.0, 0.2, "5104" });
            await client.Json("SetImageGammaContrast", new object[] { id, 2.2, 5, "5104" });
            await client.Json("SetImageBlackWhiteLevels", new object[] { id, 10, 200, "5104" });
            await client.Json("SetImageTeeth", new object[] { id, new[] { 7, 8 }, "5104" });
            await client.Json("SetImageTemplateIndex", new object[] { id, 6, "5104" });
            await client.Json("SetImageIsHidden", new object[] { id, true, "5104" });
            await client.Json("SetImageIsDeleted", new object[] { id, true, "5104" });
            // The record is read back by id, which also returns images that are hidden and
            // deleted, as this one now is.
            var image = (await client.Json("GetImagesByImagesId", null, "imageIds", id.ToString()))[0];
            Assert.Equal(
                "Rotate180 ForPerio True False 2 False 2.2 5 10 200 a4 m4 c4 3 0.2 7,8 6 True True",
                string.Join(" ", new[] { "Rotation", "Filter", "IsFlipped", "IsMirrored", "AdditionalRotation", "IsInverted", "Gamma", "Contrast", "BlackLevel", "WhiteLevel", "Annotations", "Measurements", "CalibrationLine", "CalibrationValue", "CalibratedPixelSize", "ToothNumbers", "TemplateIndex", "IsHidden", "IsDeleted" }
                    .Select(name => image.GetProperty(name)).Select(p => p.ValueKind == JsonValueKind.Array ? string.Join(",", p.EnumerateArray()) : p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString())));
        }

        [Fact]
        public async Task GradeJustificationFilterLevelAndAnalysisIdAreKeptPerImage()
        {
            var client = await Login(fixture.Internal, "1105", "5105");
            var exam = await AddExam(client, "1105", "5105", "Records", Y2020);
            var id = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5105"))).GetInt64();
            var image = new[] { "examImageId", id.ToString() };
            // A grade is added and then set. The read must answer the later value.
            await client.Json("AddExamImageGrade", new object[] { id, "A", "sharp" });
            await client.Json("SetExamImageGrade", new object[] { id, "N", "blurred" });
            var grade = await client.Json("GetExamImageGrade", null, image);
            Assert.Equal("N blurred", grade.GetProperty("Grade").GetString() + " " + grade.GetProperty("Comment").GetString());
            await client.Json("AddExamImageJustification", new object[] { id, "caries" });
            // After the add, the justification is read back as a plain string.
            Assert.Equal("caries", (await client.Json("GetExamImageJustification", null, image)).GetString());
            await client.Json("SetExamImageJustification", new object[] { id, "pain" });
            // After the set, the extract form answers an object whose Justification holds the new
            // text.
            Assert.Equal("pain", (await client.Json("GetExtractExamImageJustification", null, image)).GetProperty("Justification").GetString());
            await client.Json("AddExamImageCustomFilterLevel", new object[] { id, 3 });
            Assert.Equal(3, (await client.Json("GetExamImageCustomFilterLevel", null, image)).GetProperty("FilterLevel").GetInt32());
            // Unlike the add, SetExamImageCustomFilterLevel takes the patient id first.
            await client.Json("SetExamImageCustomFilterLevel", new object[] { "5105", id, 7 });
            Assert.Equal(7, (await client.Json("GetExamImageCustomFilterLevel", null, image)).GetProperty("FilterLevel").GetInt32());
            await client.Json("SetExamImageAnalysisId", new object[] { id, "pearl-1" });
            Assert.Equal("pearl-1", (await client.Json("GetExamImageAnalysisId", null, image)).GetString());
        }

        [Fact]
        public async Task TemplatesOrdersAndFavoritesAreKeptForTheOrganizationAndItsLocation()
        {
            // Page gives the location the organization's own id. Here it is replaced so that
            // location 2106 differs from organization 1106.
            var page = Page("1106");
            page[1] = new { LocationId = "2106", OrganizationId = "1106", Alias = "l2106", Name = "Branch", Timezone = "UTC" };
            // Page data is set by hand on a new client, since Login would use the unmodified Page.
            var client = await GalleryClient.Open(fixture.Internal);
            await client.Json("SetPageData", page);
            // The template is created and then updated. GetCustomTemplate must show the updated
            // name.
            var template = (await client.Json("AddCustomTemplateToDatabase", new object[] { "Mine", "D0210", "IntraoralXray", "o", "[1,2]" })).GetInt64();
            await client.Json("UpdateCustomTemplate", new object[] { template, "Ours", "D0210", "IntraoralXray", "o", "[2,1]" });
            Assert.Equal("Ours", (await client.Json("GetCustomTemplate", null, "customTemplateId", template.ToString())).GetProperty("Name").GetString());
            // One order is tied to the custom template. The next one has a null template under
            // FmxEighteen.
            var custom = (await client.Json("AddCustomTemplateOrderToDatabase", new object[] { "CUSTOM_FULL", template, "Custom order", new[] { 2, 1 } })).GetInt64();
            var fmx = (await client.Json("AddCustomTemplateOrderToDatabase", new object[] { "FmxEighteen", null, "Fmx order", new[] { 1 } })).GetInt64();
            // Without arguments every order of the tenant comes back, so both ids appear once
            // sorted.
            Assert.Equal(new[] { custom, fmx }, Ids(await client.Json("GetCustomTemplateOrders"), "CustomTemplateOrderId").OrderBy(id => id));
            // With a type and template, only the matching order is answered.
            Assert.Equal(new[] { custom }, Ids(await client.Json("GetCustomTemplateOrders", new object[] { "CUSTOM_FULL", template }), "CustomTemplateOrderId"));
            await client.Json("DeleteCustomTemplateOrderFromDatabase", null, "customTemplateOrderId", fmx.ToString());
            // After deleting the FmxEighteen order, filtering for it answers an empty list.
            Assert.Empty(Ids(await client.Json("GetCustomTemplateOrders", new object[] { "FmxEighteen", null }), "CustomTemplateOrderId"));
            var favorite = (await client.Json("AddFavoriteProcedureToDatabase", new object[] { "Pano", "D0330", null })).GetInt64();
            // The batch add takes parallel arrays of names, codes and optional template ids. It
            // answers bare ids, hence the null property. The second favorite is tied to the custom
            // template.
            var favorites = Ids(await client.Json("AddFavoriteProceduresToDatabase", new object[] { new[] { "Fmx", "Mine" }, new[] { "D0210", "D0210" }, new long?[] { null, template } }), null);
            // The sorted comparison expects the single favorite, added first, to carry the lowest
            // id.
            Assert.Equal(favorites.Prepend(favorite), Ids(await client.Json("GetFavoriteProcedures"), "FavoriteProcedureId").OrderBy(id => id));
            await client.Json("DeleteFavoriteProcedureFromDatabase", null, "favoriteProcedureId", favorite.ToString());
            await client.Json("SetCustomTemplateIsHidden", new object[] { template, true });
            // After the single favorite is deleted and the template hidden, the extract keeps only
            // the Fmx favorite. The favorite tied to the hidden template drops out.
            Assert.Equal(favorites.Take(1), Ids(await client.Json("GetFavoriteProceduresExtract"), "FavoriteProcedureId"));
            // The hidden template is left out of both template lists.
            Assert.Empty(Ids(await client.Json("GetAllCustomTemplates"), "CustomTemplateId"));
            Assert.Empty(Ids(await client.Json("GetCustomTemplates"), "CustomTemplateId"));
        }

        [Fact]
        public async Task VolumeWorkupsAreAddedWithoutWorkupChangedAndDeleted()
        {
            var client = await Login(fixture.Internal, "1107", "5107");
            var exam = await AddExam(client, "1107", "5107", "Volume", Y2020);
            var id = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5107"))).GetInt64();
            var image = new[] { "examImageId", id.ToString() };
            // The workup is added with a name but no workup text.
            var workup = (await client.Json("AddVolumeWorkupToDatabase", new object[] { id, "Implant", null })).GetInt64();
            // The missing workup text is answered as JSON null.
            Assert.Equal(JsonValueKind.Null, (await client.Json("GetVolumeWorkups", null, image))[0].GetProperty("Workup").ValueKind);
            // SetVolumeWorkup replaces both the name and the workup text.
            await client.Json("SetVolumeWorkup", new object[] { workup, "Implant 36", "{}" });
            var workups = await client.Json("GetVolumeWorkups", null, image);
            Assert.Equal("Implant 36 {}", workups[0].GetProperty("Name").GetString() + " " + workups[0].GetProperty("Workup").GetString());
            // The workup is deleted by its own id, and the image's list ends empty.
            await client.Json("DeleteVolumeWorkupFromDatabase", null, "workupId", workup.ToString());
            Assert.Empty(Ids(await client.Json("GetVolumeWorkups", null, image), "VolumeWorkupId"));
        }

        [Fact]
        public async Task VolumeWorkupIsSetBackToNoWorkup()
        {
            var client = await Login(fixture.Internal, "1125", "5125");
            var exam = await AddExam(client, "1125", "5125", "Volume", Y2020);
            var id = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5125"))).GetInt64();
            // This workup starts with text, to show that setting it to null clears it.
            var workup = (await client.Json("AddVolumeWorkupToDatabase", new object[] { id, "Implant", "{}" })).GetInt64();
            await client.Json("SetVolumeWorkup", new object[] { workup, "Implant 36", null });
            // After SetVolumeWorkup with null, the stored workup reads back as JSON null.
            Assert.Equal(JsonValueKind.Null, (await client.Json("GetVolumeWorkups", null, "examImageId", id.ToString()))[0].GetProperty("Workup").ValueKind);
        }

        [Fact]
        public async Task ExamImagesCarryExternalIdsWhenTheyAreEnabled()
        {
            var client = await Login(fixture.External, "ext-org-img", "ext-pat-img");
            // On the External app the provider id is also an external string. It must exist before
            // the exam names it.
            await client.Json("UpdateProvider", null, "ProviderId", "ext-doc", "OrganizationId", "ext-org-img", "LastName", "Doc");
            var exam = (await client.Json("AddExamToDatabase", new object[] { "ext-doc", "IntraoralXray", "D0210", null, "FmxEighteen", "Bitewings", Y2020, "ext-pat-img" })).GetInt64();
            await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "ext-pat-img"));
            // Images on the External app report the patient's external id, not the internal
            // number.
            Assert.Equal("ext-pat-img", (await client.Json("GetExamImages", null, "examId", exam.ToString()))[0].GetProperty("PatientId").GetString());
        }

        [Fact]
        public async Task AICredentialsSetAreAnswered()
        {
            // No Login is done, so the credentials calls are expected to work without page data.
            var client = await GalleryClient.Open(fixture.Internal);
            await client.Json("SetAICredentials", new object[] { "Pearl", "key" });
            var credentials = await client.Json("GetAICredentials");
            // The provider and credentials set are answered unchanged.
            Assert.Equal("Pearl key", credentials.GetProperty("Provider").GetString() + " " + credentials.GetProperty("Credentials").GetString());
        }

        [Fact]
        public async Task CassetteFileAnswersTheStaticFileItNames()
        {
            // The cache path naming a hashed stylesheet answers the contents of the stylesheet
            // file it names.
            var css = await fixture.Internal.CreateClient().GetStringAsync("/cassette.axd/file/cassette-cache/stylesheet/Styles/Gallery/gallery-1a2b3c.css");
            Assert.Contains("#gallery figure", css);
        }

        [Fact]
        public async Task AICredentialsSetToNothingAreCleared()
        {
            var client = await GalleryClient.Open(fixture.Internal);
            await client.Json("SetAICredentials", new object[] { "Pearl", "key" });
            // Passing nulls for both clears the credentials set before.
            await client.Json("SetAICredentials", new object[] { null, null });
            var credentials = await client.Json("GetAICredentials");
            // Once cleared, the provider reads None and the credentials read JSON null.
            Assert.Equal("None", credentials.GetProperty("Provider").GetString());
            Assert.Equal(JsonValueKind.Null, credentials.GetProperty("Credentials").ValueKind);
        }

        [Fact]
        public async Task CassetteFileWithADoubleSlashRedirectsOnThisSite()
        {
            // Auto-redirect is off so that the redirect response and its Location header can be
            // inspected.
            var http = fixture.Internal.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            var response = await http.GetAsync("/cassette.axd/file//Scripts/app/main-1a2b3c.js");
            // A double slash in the path redirects to the local file path. The hash from the file
            // name is moved into the v query value.
            Assert.Equal("/Scripts/app/main.js?v=1a2b3c", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task ImageOfAnotherOrganizationIsForbidden()
        {
            var client = await Login(fixture.Internal, "1108", "5108");
            var exam = await AddExam(client, "1108", "5108", "Theirs", Y2020);
            var image = (await client.Json("AddSingleImageToDatabase", Image(Guid.NewGuid().ToString(), exam, "5108"))).GetInt64();
            // SetPageData for organization 1109 switches this client away from the image's
            // organization.
            await client.Json("SetPageData", Page("1109"));
            // Changing the image from the other tenant's session is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Post("SetImageIsDeleted", new object[] { image, true, "5108" })).StatusCode);
        }

        /// <summary>
        /// Builds AddSingleImageToDatabase's positional arguments. The Guid and content types come
        /// first, then the exam, the category, the acquisition date (default Y2020) and the teeth
        /// (default tooth 3), then fixed sizes and hash values and the patient. Eleven nulls fill
        /// the optional slots, with hidden and deleted last. Left null, hidden and deleted give an
        /// image that is shown in ImageQueriesSelectByExamPatientStateAndTeeth.
        /// </summary>
        private static object[] Image(string guid, long exam, string patient, long? date = null, bool? hidden = null, bool? deleted = null, string category = "DigitalSensor", int[] teeth = null) => new object[]
        {
            guid, "image/png", "image/png", exam, category, "Simulation", "None", "None", date ?? Y2020, teeth ?? new[] { 3 }, "", 8, 8, "h", 4, 4, true, patient,
            null, null, null, null, null, null, null, null, null, null, null, hidden, deleted,
        };

        /// <summary>
        /// The parts are named image and thumbnail. A post lacking the thumbnail part is refused.
        /// </summary>
        private static MultipartFormDataContent Files(byte[] image, byte[] thumbnail) => new MultipartFormDataContent
        {
            { new ByteArrayContent(image), "image", "image.png" },
            { new ByteArrayContent(thumbnail), "thumbnail", "thumbnail.png" },
        };

        /// <summary>
        /// Reads the ImageId of each returned image in the handler's order.
        /// </summary>
        private static long[] ImageIds(JsonElement array) => Ids(array, "ImageId");

        /// <summary>
        /// A null property reads the array's elements themselves as longs. This is used where a
        /// handler answers bare ids instead of objects.
        /// </summary>
        private static long[] Ids(JsonElement array, string property) => array.EnumerateArray().Select(e => (property == null ? e : e.GetProperty(property)).GetInt64()).ToArray();
    }
}
