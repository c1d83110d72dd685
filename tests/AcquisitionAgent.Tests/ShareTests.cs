/*
 * Tests the /Share, /Cache and /ImageRecovery endpoints with DICOM files made by img2dcm and
 * served from a local HttpListener. A share takes the image from URL, or from a copy cached
 * earlier under the same ImagePath, and unzips a .zip volume. It writes the ShareImage patient
 * fields into the DICOM and opens it in the viewer. The tests read the resulting DICOM dump from
 * the agent's output. Recovery streams each file found in the agent's Recovery folder as an
 * acquisition and then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace AcquisitionAgent.Tests
{
    [Collection("Agent")]
    public class ShareTests
    {
        // A small DICOM image made with dcmtk's img2dcm.
        private static byte[] MakeDicom(string folder, string name, byte gray = 80, int size = 8)
        {
            // Both name.bmp and name.dcm stay in folder after the call. img2dcm is started by name
            // and waited for before its output is read.
            var bmp = Path.Combine(folder, name + ".bmp");
            using (var image = new Image<Rgb24>(size, size, new Rgb24(gray, gray, gray)))
            {
                image.SaveAsBmp(bmp);
            }

            var dcm = Path.Combine(folder, name + ".dcm");
            Process.Start("img2dcm", new[] { "-i", "BMP", bmp, dcm }).WaitForExit();
            return File.ReadAllBytes(dcm);
        }

        // Serves the given files at http://127.0.0.1:<port>/<name>; other names answer 404.
        private static HttpListener Serve(out string baseUrl, params (string Name, byte[] Bytes)[] files)
        {
            // Next excludes its upper bound, so the port falls between 20000 and 39999.
            var port = new Random().Next(20000, 40000);
            baseUrl = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // Answers requests on a background task for as long as the listener is listening,
            // which ends when the caller disposes the listener returned here.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // With no matching name, FirstOrDefault gives a default tuple whose Bytes is
                    // null. That null is what becomes a 404.
                    var file = files.FirstOrDefault(f => "/" + f.Name == context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = file.Bytes == null ? 404 : 200;
                    if (file.Bytes != null)
                    {
                        await context.Response.OutputStream.WriteAsync(file.Bytes);
                    }

                    context.Response.Close();
                }
            });
            return listener;
        }

        private static string ShareImage(string imagePath, string url)
        {
            // DateOfBirth is in milliseconds since the Unix epoch. The dump later shows it as a
            // DICOM date and shows the names as Last^First.
            return JsonSerializer.Serialize(new { Name = "BlueSky Bio", ImagePath = imagePath, URL = url, PreferredPatientId = "P-77", FirstName = "Kari", LastName = "Nordmann", DateOfBirth = 327456000000L, PatientSex = "F" });
        }

        [Fact]
        public async Task A_cached_zipped_volume_is_shared_with_BlueSky_with_the_patient_rewritten()
        {
            var folder = Directory.CreateTempSubdirectory("volume").FullName;
            var slice = MakeDicom(folder, "slice");
            var zip = new MemoryStream();
            // Both entries hold the same slice. The archive leaves zip open so its bytes can still
            // be read after the ZipArchive is disposed.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var name in new[] { "a.dcm", "b.dcm" })
                {
                    using (var entry = archive.CreateEntry(name).Open())
                    {
                        entry.Write(slice);
                    }
                }
            }

            using (Serve(out var baseUrl, ("volume.zip", zip.ToArray())))
            using (var agent = new AgentProcess())
            {
                using (var cache = await agent.ConnectAsync("/Cache"))
                using (var share = await agent.ConnectAsync("/Share"))
                {
                    await cache.SendAsync("CacheImage", JsonSerializer.Serialize(new { ImagePath = "5/Images/volume.zip", URL = baseUrl + "volume.zip" }));
                    Assert.Equal("ImageCached", (await cache.ReceiveMessageAsync()).GetProperty("Message").GetString());
                    // The cached copy is stored under the file name from ImagePath, byte for byte
                    // as served.
                    Assert.Equal(zip.ToArray(), File.ReadAllBytes(Path.Combine(agent.AppDataPath, "Cache", "volume.zip")));

                    await share.SendAsync("ListDevices");
                    Assert.Contains("BlueSky Bio", (await share.ReceiveMessageAsync()).GetProperty("Data").GetString());
                    // The URL now names a file the server answers with 404, so the share can only
                    // succeed from the copy cached under the same ImagePath.
                    await share.SendAsync("ShareImage", ShareImage("5/Images/volume.zip", baseUrl + "gone.zip"));
                    Assert.Equal("ImageShared", (await share.ReceiveMessageAsync()).GetProperty("Message").GetString());
                    // Waiting for PixelData ensures the dump has been printed before Output is
                    // read below.
                    agent.WaitForOutput("PixelData");
                }

                var dump = agent.Output;
                Assert.Contains("BlueSky Plan opened " + Path.Combine(agent.AppDataPath, "Share", "volume"), dump);
                Assert.Contains("[P-77]", dump);
                Assert.Contains("[Nordmann^Kari]", dump);
                Assert.Contains("[19800518]", dump);
                // 8 by 8 pixels × 3 RGB bytes gives 192 bytes of pixel data in one value.
                Assert.Contains("# 192, 1 PixelData", dump);
                agent.Quit();
                // Quitting removes the Cache folder and empties the Share folder.
                Assert.False(Directory.Exists(Path.Combine(agent.AppDataPath, "Cache")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(agent.AppDataPath, "Share")));
            }
        }

        [Fact]
        public async Task Share_downloads_a_single_dicom_and_refuses_a_missing_url_and_a_corrupt_zip()
        {
            var folder = Directory.CreateTempSubdirectory("volume").FullName;
            using (Serve(out var baseUrl, ("slice.dcm", MakeDicom(folder, "slice")), ("broken.zip", new byte[] { 1, 2, 3 })))
            using (var agent = new AgentProcess())
            using (var share = await agent.ConnectAsync("/Share"))
            {
                // A .dcm ImagePath is shared as downloaded, without unzipping.
                await share.SendAsync("ShareImage", ShareImage("5/Images/slice.dcm", baseUrl + "slice.dcm"));
                Assert.Equal("ImageShared", (await share.ReceiveMessageAsync()).GetProperty("Message").GetString());
                agent.WaitForOutput("[Nordmann^Kari]");

                // A new agent has nothing cached, so a 404 URL gives the retrieval error. Three
                // bytes that are not a zip give the unzip error.
                await share.SendAsync("ShareImage", ShareImage("5/Images/gone.zip", baseUrl + "gone.zip"));
                Assert.Equal("An error occurred while retrieving the volume", (await share.ReceiveMessageAsync()).GetProperty("ErrorDetail").GetString());
                await share.SendAsync("ShareImage", ShareImage("5/Images/broken.zip", baseUrl + "broken.zip"));
                Assert.Equal("An error occurred while unzipping the volume", (await share.ReceiveMessageAsync()).GetProperty("ErrorDetail").GetString());
            }
        }

        [Fact]
        public async Task A_shared_dicom_keeps_pixel_data_larger_than_fo_dicoms_large_object_size()
        {
            var folder = Directory.CreateTempSubdirectory("volume").FullName;
            using (Serve(out var baseUrl, ("large.dcm", MakeDicom(folder, "large", 80, 200))))
            using (var agent = new AgentProcess())
            using (var share = await agent.ConnectAsync("/Share"))
            {
                await share.SendAsync("ShareImage", ShareImage("5/Images/large.dcm", baseUrl + "large.dcm"));
                Assert.Equal("ImageShared", (await share.ReceiveMessageAsync()).GetProperty("Message").GetString());
                agent.WaitForOutput("[Nordmann^Kari]");
                // 200 by 200 pixels × 3 bytes gives 120000 bytes, which must still appear whole in
                // the dump.
                agent.WaitForOutput("# 120000, 1 PixelData");
            }
        }

        [Fact]
        public async Task ImageRecovery_sends_and_removes_every_recovered_image()
        {
            using (var agent = new AgentProcess())
            {
                // The Recovery folder is filled before connecting. The stream is expected in the
                // order of the file names, 1000 through 4000.
                var recovery = Directory.CreateDirectory(Path.Combine(agent.AppDataPath, "Recovery")).FullName;
                using (var image = new Image<L8>(60, 40, new L8(100)))
                {
                    image.SaveAsJpeg(Path.Combine(recovery, "1000.jpg"));
                    image.SaveAsPng(Path.Combine(recovery, "2000.png"));
                }

                File.WriteAllBytes(Path.Combine(recovery, "3000.dcm"), MakeDicom(recovery, "slice"));
                // MakeDicom also left slice.bmp and slice.dcm in Recovery. They are deleted so
                // that only the four numbered files remain.
                File.Delete(Path.Combine(recovery, "slice.bmp"));
                File.Delete(Path.Combine(recovery, "slice.dcm"));
                var volume = new MemoryStream();
                using (var archive = new ZipArchive(volume, ZipArchiveMode.Create, true))
                {
                    // Three slices with gray levels 40, 120 and 200. They are written in
                    // agent.Home so that they stay out of Recovery.
                    foreach (var (name, gray) in new[] { ("a", (byte)40), ("b", (byte)120), ("c", (byte)200) })
                    {
                        using (var entry = archive.CreateEntry(name + ".dcm").Open())
                        {
                            entry.Write(MakeDicom(agent.Home, name, gray));
                        }
                    }
                }

                File.WriteAllBytes(Path.Combine(recovery, "4000.zip"), volume.ToArray());

                using (var connection = await agent.ConnectAsync("/ImageRecovery"))
                {
                    var parameters = JsonSerializer.Serialize(new { Name = "Recovery", Category = "DigitalSensor", ToothNumbers = new int[0] });
                    await connection.SendAsync("SetParameters", parameters);
                    var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");

                    // A JPEG or PNG gives ImageReady and two binaries, the image and then its
                    // thumbnail. A DICOM file or a zip volume also has a BlockTransfer after its
                    // ImageReady.
                    Assert.Equal(new[] { "ImageReady", "binary", "binary", "ImageReady", "binary", "binary", "ImageReady", "BlockTransfer", "binary", "binary", "ImageReady", "BlockTransfer", "binary", "binary", "AcquisitionComplete" }, stream.Names);
                    // Frames counts only binaries: 0 and 1 are the JPEG and its thumbnail, 2 and 3
                    // the PNG, 4 and 5 the DICOM, and 6 and 7 the volume.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, stream.Frames[0].Take(2));
                    Assert.Equal(new byte[] { 0x89, (byte)'P' }, stream.Frames[2].Take(2));
                    // A DICOM file has a 128-byte preamble followed by DICM.
                    Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(stream.Frames[4], 128, 4));
                    // The volume zip is sent back unchanged.
                    Assert.Equal(volume.ToArray(), stream.Frames[6]);
                    using (var thumbnail = Image.Load<L8>(stream.Frames[7]))
                    {
                        // A value of 110 to 130 only fits the middle slice's gray of 120, so the
                        // thumbnail is made from the middle of the three slices.
                        Assert.InRange(thumbnail[0, 0].PackedValue, 110, 130);
                    }

                    Assert.Empty(Directory.GetFiles(recovery));

                    // With the folder now empty, a second request gives only AcquisitionComplete.
                    await connection.SendAsync("SetParameters", parameters);
                    Assert.Equal(new[] { "AcquisitionComplete" }, (await connection.ReceiveUntilAsync("AcquisitionComplete")).Names);
                }
            }
        }
    }
}
