/*
 * Builds the offline database and its image files at a fixed shared path before an agent starts,
 * then drives /Sync. The tests cover listing patients, exams and images, hiding a procedure or
 * marking it synced, and starting the offline web server from offline mode. Each fill first
 * deletes the whole App_Data folder, so no test sees another's data. The connection pool is
 * cleared once the data is written, before the agent opens the database.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GalneZo.Common.DataAccess;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace AcquisitionAgent.Tests
{
    // /Sync reads the offline database that the offline server writes: it is filled here through GalneZo.Common.
    [Collection("Agent")]
    public class SyncTests
    {
        /// <summary>
        /// A fixed path shared by every test on the machine, not a temporary folder. The Agent
        /// collection keeps these tests from running at the same time as the others in it.
        /// </summary>
        private const string OfflinePath = "/Users/Shared/Acquisition Agent/Offline";
        private static readonly string SyncPath = Path.Combine(OfflinePath, "App_Data");
        private static readonly DateTime AcquisitionDate = new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        /// <summary>
        /// Writes the image bytes and a three-byte thumbnail under
        /// SyncPath/&lt;patientId&gt;/Images and Thumbnails, then records the image with paths
        /// relative to SyncPath and returns its id. The acquisition time is AcquisitionDate plus
        /// one second per character of the name: a.png gets +5 s, bb.ply +6 s and ccc.dcm +7 s.
        /// These times give the recovered file names checked later.
        /// </summary>
        private static long AddImage(long patientId, long examId, string name, Format format, byte[] bytes)
        {
            var imagePath = Path.Combine(patientId.ToString(), "Images", name);
            var thumbnailPath = Path.Combine(patientId.ToString(), "Thumbnails", name + ".jpg");
            Directory.CreateDirectory(Path.Combine(SyncPath, patientId.ToString(), "Images"));
            Directory.CreateDirectory(Path.Combine(SyncPath, patientId.ToString(), "Thumbnails"));
            File.WriteAllBytes(Path.Combine(SyncPath, imagePath), bytes);
            File.WriteAllBytes(Path.Combine(SyncPath, thumbnailPath), new byte[] { 0xFF, 0xD8, 0xFF });
            // 1, 10 and 100 match the organization, location and online user that
            // FillOfflineDatabase creates.
            return ExamImage.AddSingleExamImage(1, 10, 100, patientId, examId, ImageCategory.DigitalSensor, AcquisitionDevice.Simulation, Rotation.None, format, Format.Jpeg,
                Filter.None, AcquisitionDate.AddSeconds(name.Length), "UTC", new[] { 36 }, "{}", imagePath, 8, 8, "hash", thumbnailPath, 4, 4, true);
        }

        // An offline database with a patient whose exam holds an image, a model and a volume, and a patient without a date of birth.
        private static (long PatientId, long ExamId, long OtherExamId) FillOfflineDatabase()
        {
            if (Directory.Exists(SyncPath))
            {
                Directory.Delete(SyncPath, true);
            }

            Directory.CreateDirectory(SyncPath);
            var database = Path.Combine(SyncPath, "GalneZo.vdb6");
            DataStore.SetConnectionString($"Data Source={database};Pooling=true;Open Mode=SingleProcessReadWrite", DataProvider.VistaDB);
            DataStore.CreateVistaDbDatabase(database);
            // The schema script must return an empty result before any rows are added.
            Assert.Empty(DataStore.RunSqlScript(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            Organization.AddOrganization(1, "smile", "Smile Dental");
            Location.AddLocation(10, 1, "main", "Main Street", "UTC");
            OnlineUser.AddOnlineUser(100, 1, "ann@example.com", "Ann", "Berg", "ann");
            Provider.AddProvider(1000, 1, "Per", null, "Lie", null, "PL", false);
            Patient.AddPatient(5, 1, "Kari", null, "Nordmann", null, null, null, "F", new DateTime(1980, 5, 17, 0, 0, 0, DateTimeKind.Utc));
            // Patient 6 has no date of birth, which the patient list must return as JSON null.
            Patient.AddPatient(6, 1, "Ola", null, "Hansen", null, null, null, "M", null);
            var examId = Exam.AddExam(1, 10, 100, 1000, 5, ExamCategory.IntraoralXray, "D0210", null, Template.None, "Bitewings", AcquisitionDate, "UTC");
            var otherExamId = Exam.AddExam(1, 10, 100, 1000, 6, ExamCategory.IntraoralXray, null, null, Template.None, "Other", AcquisitionDate, "UTC");
            var png = new MemoryStream();
            using (var image = new Image<L8>(8, 8, new L8(77)))
            {
                image.SaveAsPng(png);
            }

            var model = new MemoryStream();
            using (var zip = new GZipStream(model, CompressionLevel.Fastest, true))
            {
                // The model is an ASCII PLY file compressed with gzip. The image stream is later
                // expected to start with ply, so the agent sends it decompressed.
                zip.Write(System.Text.Encoding.ASCII.GetBytes("ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nproperty float y\nproperty float z\nend_header\n0 0 0\n"));
            }

            AddImage(5, examId, "a.png", Format.Png, png.ToArray());
            AddImage(5, examId, "bb.ply", Format.Ply, model.ToArray());
            // Only a 128-byte zero preamble and the DICM marker; nothing else of a DICOM file
            // follows.
            AddImage(5, examId, "ccc.dcm", Format.Dcm, new byte[128].Concat(System.Text.Encoding.ASCII.GetBytes("DICM")).ToArray());
            AddImage(6, otherExamId, "d.png", Format.Png, png.ToArray());
            // Drops the connection this test process still holds in the pool. The database was
            // opened in SingleProcessReadWrite mode and the agent process opens it next.
            DataStore.ClearConnectionPools();
            return (5, examId, otherExamId);
        }

        /// <summary>
        /// A message's Data is a JSON string that holds more JSON, so it is parsed a second time.
        /// </summary>
        private static JsonElement Data(JsonElement message)
        {
            return JsonDocument.Parse(message.GetProperty("Data").GetString()).RootElement;
        }

        [Fact]
        public async Task Sync_lists_the_offline_patients_exams_and_images()
        {
            var (patientId, examId, _) = FillOfflineDatabase();
            using (var agent = new AgentProcess())
            using (var sync = await agent.ConnectAsync("/Sync"))
            {
                // OfflineInfo is written to offline.json under OfflinePath, where it is read back
                // once CheckForOfflineExams has answered.
                await sync.SendAsync("OfflineInfo", JsonSerializer.Serialize(new { CountryCode = "NO", ToothNotation = "FDI", Timezone = "Europe/Oslo" }));
                await sync.SendAsync("CheckForOfflineExams");
                Assert.Equal("OfflineExamsAreAvailable", (await sync.ReceiveMessageAsync()).GetProperty("Message").GetString());
                Assert.Contains("\"ToothNotation\":\"FDI\"", File.ReadAllText(Path.Combine(OfflinePath, "offline.json")));

                await sync.SendAsync("ListOfflinePatients");
                var patients = Data(await sync.ReceiveMessageAsync()).EnumerateArray().ToArray();
                // Patient 5's exam holds three images and patient 6's exam one, and the list is
                // expected in that order.
                Assert.Equal(new[] { 3, 1 }, patients.Select(p => p.GetProperty("OfflineImageCount").GetInt32()));
                Assert.Equal(JsonValueKind.Null, patients[1].GetProperty("DateOfBirth").ValueKind);

                await sync.SendAsync("ListOfflineExams", JsonSerializer.Serialize(new { PatientId = patientId }));
                var exam = Data(await sync.ReceiveMessageAsync()).EnumerateArray().Single();
                Assert.Equal(("Bitewings", "IntraoralXray", 3), (exam.GetProperty("Name").GetString(), exam.GetProperty("Category").GetString(), exam.GetProperty("OfflineImageCount").GetInt32()));

                await sync.SendAsync("ListOfflineImages", JsonSerializer.Serialize(new { ExamId = examId }));
                // Images come in the order they were added: the PNG, the PLY model, then the DICOM
                // with its BlockTransfer. Messages[2] is the third text message, the DICOM's
                // ImageReady.
                var stream = await sync.ReceiveUntilAsync("AcquisitionComplete");
                Assert.Equal(new[] { "ImageReady", "binary", "binary", "ImageReady", "binary", "binary", "ImageReady", "BlockTransfer", "binary", "binary", "AcquisitionComplete" }, stream.Names);
                Assert.Equal(new byte[] { 0x89, (byte)'P' }, stream.Frames[0].Take(2));
                Assert.StartsWith("ply", System.Text.Encoding.ASCII.GetString(stream.Frames[2]));
                Assert.Equal("Dcm", Data(stream.Messages[2]).GetProperty("ImageFormat").GetString());
            }
        }

        [Fact]
        public async Task Synced_and_hidden_procedures_leave_the_offline_database_and_hidden_images_go_to_recovery()
        {
            var (patientId, examId, otherExamId) = FillOfflineDatabase();
            using (var agent = new AgentProcess())
            using (var sync = await agent.ConnectAsync("/Sync"))
            {
                await sync.SendAsync("CheckForOfflineExams");
                await sync.ReceiveMessageAsync();
                // Hiding patient 5's exam and marking patient 6's as synced leaves no patient in
                // the list.
                await sync.SendAsync("HideProcedure", examId.ToString());
                await sync.SendAsync("ProcedureSynced", otherExamId.ToString());
                await sync.SendAsync("ListOfflinePatients");

                Assert.Equal("[]", (await sync.ReceiveMessageAsync()).GetProperty("Data").GetString());
                var recovered = Directory.GetFiles(Path.Combine(agent.AppDataPath, "Recovery")).Select(Path.GetFileName).OrderBy(f => f);
                // Hidden images are moved to Recovery and named by acquisition time in Unix
                // milliseconds. The names are AcquisitionDate's value plus 5000, 6000 and 7000 for
                // names 5, 6 and 7 characters long.
                var epoch = (long)(AcquisitionDate - DateTime.UnixEpoch).TotalMilliseconds;
                Assert.Equal(new[] { $"{epoch + 5000}.png", $"{epoch + 6000}.ply", $"{epoch + 7000}.dcm" }, recovered);
                // No file of patient 5 is left anywhere under its folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(SyncPath, patientId.ToString()), "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public async Task Sync_without_an_offline_database_has_no_exams()
        {
            if (Directory.Exists(SyncPath))
            {
                Directory.Delete(SyncPath, true);
            }

            using (var agent = new AgentProcess())
            using (var sync = await agent.ConnectAsync("/Sync"))
            {
                await sync.SendAsync("CheckForOfflineExams");
                // With no App_Data folder the agent only logs this line, so no reply message is
                // awaited.
                agent.WaitForOutput("Sync database path isn't configured!");
            }
        }

        [Fact]
        public async Task OfflineMode_starts_the_offline_server_and_the_browser_and_stops_the_server_when_the_browser_closes()
        {
            FillOfflineDatabase();
            using (var agent = new AgentProcess(environment: new System.Collections.Generic.Dictionary<string, string> { ["CHROME_OPEN_SECONDS"] = "4" }))
            {
                using (var sync = await agent.ConnectAsync("/Sync"))
                {
                    // Sends SE as the country; the offline server's page data must answer with it
                    // later.
                    await sync.SendAsync("OfflineInfo", JsonSerializer.Serialize(new { CountryCode = "SE", ToothNotation = "FDI", Timezone = "Europe/Stockholm" }));
                    await sync.SendAsync("CheckForOfflineExams");
                    await sync.ReceiveMessageAsync();
                }

                agent.Type("offlineMode:");
                // The first offlineMode: starts the server and opens the browser. The server is
                // given up to 90 to answer 200.
                agent.WaitForOutput("Google Chrome opened https://localhost:8855: 200", 90);
                agent.Type("offlineMode:");
                var deadline = DateTime.UtcNow.AddSeconds(30);
                // Split gives one more piece than there are matches, so fewer than 3 pieces means
                // the second opening has not been printed yet. Polls every 200 ms for at most 30
                // s.
                while (agent.Output.Split("Google Chrome opened https://localhost:8855: 200").Length < 3)
                {
                    Assert.True(DateTime.UtcNow < deadline, "The browser was not reopened:\n" + agent.Output);
                    System.Threading.Thread.Sleep(200);
                }

                // The offline server answers the page data with the country that OfflineInfo stored in offline.json.
                using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true }) { BaseAddress = new Uri("https://localhost:8855") })
                {
                    var html = await http.GetStringAsync("/Gallery");
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "/Gallery?handler=SetPageData")
                    {
                        Content = System.Net.Http.Json.JsonContent.Create(new { Param0 = new { OrganizationId = "1" }, Param1 = new { LocationId = "10", Timezone = "UTC" }, Param2 = new { OnlineUserId = "100" } })
                    };
                    // The POST handler needs the antiforgery token. It is taken from the page's
                    // hidden __RequestVerificationToken field and sent as the
                    // RequestVerificationToken header.
                    request.Headers.Add("RequestVerificationToken", System.Text.RegularExpressions.Regex.Match(html, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value);
                    var app = JsonDocument.Parse(await (await http.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
                    Assert.Equal("SE", app.GetProperty("CountryCode").GetString());
                }

                deadline = DateTime.UtcNow.AddSeconds(30);
                // Polls every 500 ms. The test fails if anything still accepts connections on 8855
                // after 30 s.
                while (IsListening(8855))
                {
                    Assert.True(DateTime.UtcNow < deadline, "The offline server did not stop.");
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// A completed TCP connect counts as listening, and a SocketException counts as not
        /// listening. Other exceptions are not caught.
        /// </summary>
        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }
    }
}
