/*
 * End-to-end tests for the acquisition agent. Each test starts an AgentProcess, opens a connection
 * on a behavior path, sends SetParameters and sometimes a trigger or cancel, then checks the
 * names, parsed attributes and binary frames of the messages that come back. Some checks read the
 * agent's printed output instead of messages. File-import tests wait for the open panel's printed
 * prompt and then type the answer. Temporary folders hold the images and models these tests build.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace AcquisitionAgent.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so each test has the agent to itself.
    /// </summary>
    [Collection("Agent")]
    public class AcquisitionTests
    {
        /// <summary>
        /// Message order after a trigger for one image: the tests read the first binary frame as
        /// the image and the second as its thumbnail.
        /// </summary>
        private static readonly string[] ImageStream = { "Triggered", "ImageReady", "binary", "binary", "AcquisitionComplete" };

        /// <summary>
        /// Serializes the SetParameters data, with IsSingleAcquisition always true;
        /// Parameters("Simulation", "DigitalSensor", 14) gives
        /// {"Name":"Simulation","Category":"DigitalSensor","ToothNumbers":[14],"IsSingleAcquisition":true},
        /// and no teeth gives an empty array.
        /// </summary>
        private static string Parameters(string name, string category, params int[] teeth)
        {
            return JsonSerializer.Serialize(new { Name = name, Category = category, ToothNumbers = teeth, IsSingleAcquisition = true });
        }

        /// <summary>
        /// Data holds JSON as a string, so it is parsed a second time to reach ToothNumbers or
        /// ImportPath; a missing or non-string Data throws.
        /// </summary>
        private static JsonElement Attributes(JsonElement imageReady)
        {
            return JsonDocument.Parse(imageReady.GetProperty("Data").GetString()).RootElement;
        }

        [Fact]
        public async Task Simulation_streams_a_sensor_image_of_the_teeth_asked_for_when_triggered()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/Simulation"))
            {
                await connection.SendAsync("SetParameters", Parameters("Simulation", "DigitalSensor", 14));
                // Setting parameters arms the simulation; nothing is captured until
                // TriggerSimulation is sent.
                Assert.Equal(new[] { "Initialized", "Armed" }, (await connection.ReceiveUntilAsync("Armed")).Names);
                await connection.SendAsync("TriggerSimulation");
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete", 5);

                Assert.Equal(ImageStream, stream.Names);
                // Index 1 is the ImageReady message in ImageStream's order.
                Assert.Contains(14, Attributes(stream.Messages[1]).GetProperty("ToothNumbers").EnumerateArray().Select(t => t.GetInt32()));
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, stream.Frames[0].Take(2));
                var thumbnail = Image.Identify(stream.Frames[1]);
                Assert.Equal((320, 240), (thumbnail.Width, thumbnail.Height));
            }
        }

        [Fact]
        public async Task Simulation_streams_a_model_with_a_thumbnail()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/Simulation"))
            {
                await connection.SendAsync("SetParameters", Parameters("Simulation", "ThreeDeeModel"));
                await connection.ReceiveUntilAsync("Armed");
                await connection.SendAsync("TriggerSimulation");
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete", 5);

                Assert.Equal(ImageStream, stream.Names);
                // A PLY model begins with the text "ply", so the first frame is the model itself.
                Assert.StartsWith("ply", System.Text.Encoding.ASCII.GetString(stream.Frames[0]));
                Assert.Equal((320, 240), (Image.Identify(stream.Frames[1]).Width, Image.Identify(stream.Frames[1]).Height));
            }
        }

        [Fact]
        public async Task PhosphorPlateSimulation_scans_a_plate_of_the_teeth_asked_for()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/PhosphorPlateSimulation"))
            {
                await connection.SendAsync("SetParameters", Parameters("PhosphorPlateSimulation", "PhosphorPlate", 36));
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");

                // A phosphor plate needs no trigger message: one receive runs from Initialized to
                // AcquisitionComplete, which puts ImageReady at index 3.
                Assert.Equal(new[] { "Initialized", "Armed" }.Concat(ImageStream), stream.Names);
                Assert.Contains(36, Attributes(stream.Messages[3]).GetProperty("ToothNumbers").EnumerateArray().Select(t => t.GetInt32()));
            }
        }

        /// <summary>
        /// Each settings text is written as the agent's ini. Turning JPEG compression off for the
        /// simulation must give a binary frame, while OversizeImageLimit = 0 must give Errored
        /// straight after ImageReady.
        /// </summary>
        [Theory]
        [InlineData("[Jpeg Compression]\nSimulation = False\n", "binary")]
        [InlineData("[Debug]\nOversizeImageLimit = 0\n", "Errored")]
        public async Task Simulation_follows_the_jpeg_and_size_settings(string ini, string afterImageReady)
        {
            using (var agent = new AgentProcess(ini))
            using (var connection = await agent.ConnectAsync("/Simulation"))
            {
                await connection.SendAsync("SetParameters", Parameters("Simulation", "Panoramic"));
                await connection.ReceiveUntilAsync("Armed");
                await connection.SendAsync("TriggerSimulation");
                var stream = await connection.ReceiveUntilAsync(afterImageReady, 5);

                // The receive stops at afterImageReady, so exactly three names come back in either
                // case.
                Assert.Equal(new[] { "Triggered", "ImageReady", afterImageReady }, stream.Names);
                if (afterImageReady == "binary")
                {
                    // 89 50 4E 47 is the start of the PNG signature: without JPEG compression the
                    // image is sent as PNG.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, stream.Frames[0].Take(4));
                }
            }
        }

        [Fact]
        public async Task Acquisitions_stop_on_cancel_and_refuse_unknown_devices()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/Simulation"))
            {
                await connection.SendAsync("SetParameters", Parameters("Simulation", "DigitalSensor"));
                await connection.ReceiveUntilAsync("Armed");
                await connection.SendAsync("CancelAcquisition");
                // Cancelling is checked through the agent's printed output, not through a message.
                agent.WaitForOutput("SimulationBehavior acquisition cancelled.");

                await connection.SendAsync("SetParameters", Parameters("Sensor9000", "DigitalSensor"));
                // An unknown device name must answer with Errored as the very next message.
                var error = await connection.ReceiveMessageAsync();
                Assert.Equal("Errored", error.GetProperty("Message").GetString());
                Assert.Contains("Unknown device name: Sensor9000", error.GetProperty("ErrorMessage").GetString());
            }
        }

        [Fact]
        public async Task FileImport_imports_the_chosen_tiff_remembers_its_folder_and_cancels_on_an_empty_choice()
        {
            var folder = Directory.CreateTempSubdirectory("import").FullName;
            var tiff = Path.Combine(folder, "scan.tif");
            // A plain 64x48 grey image; the frame size checked later must match it.
            using (var image = new Image<L8>(64, 48, new L8(90)))
            {
                image.SaveAsTiff(tiff);
            }

            using (var agent = new AgentProcess())
            {
                using (var connection = await agent.ConnectAsync("/FileImport"))
                {
                    await connection.SendAsync("SetParameters", Parameters("FileImport", "DigitalSensor"));
                    // The prompt line shows the panel is waiting, so the typed path goes to it.
                    agent.WaitForOutput("NSOpenPanel \"Import File\"");
                    agent.Type(tiff);
                    var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");

                    Assert.Equal(new[] { "Initialized", "Armed" }.Concat(ImageStream), stream.Names);
                    // ImportPath must match the chosen file exactly.
                    Assert.Equal(tiff, Attributes(stream.Messages[3]).GetProperty("ImportPath").GetString());
                    Assert.Equal((64, 48), (Image.Identify(stream.Frames[0]).Width, Image.Identify(stream.Frames[0]).Height));

                    await connection.SendAsync("SetParameters", Parameters("FileImport", "DigitalSensor"));
                    // The second panel must open in the folder of the previous import; an empty
                    // answer then cancels the acquisition.
                    agent.WaitForOutput("(directory " + folder);
                    agent.Type("");
                    agent.WaitForOutput("FileImportBehavior acquisition cancelled.");
                }

                // The ini is read only after Quit, and it must keep the folder as
                // InitialDirectory.
                agent.Quit();
                Assert.Contains("InitialDirectory = " + folder, File.ReadAllText(agent.IniPath));
            }
        }

        [Fact]
        public async Task FileImport_imports_models_and_refuses_other_files_as_models()
        {
            var folder = Directory.CreateTempSubdirectory("import").FullName;
            var stl = Path.Combine(folder, "crown.stl");
            // One binary STL triangle record is 50 bytes: a normal and three vertices of three
            // floats each, then two attribute bytes. Offset 24 is the x of the second vertex, set
            // to 1.
            var triangle = new byte[50];
            BitConverter.GetBytes(1f).CopyTo(triangle, 24);
            // 80-byte header, a triangle count of 1, then the single record: 134 bytes in all.
            File.WriteAllBytes(stl, new byte[80].Concat(BitConverter.GetBytes(1u)).Concat(triangle).ToArray());
            var png = Path.Combine(folder, "photo.png");
            using (var image = new Image<Rgb24>(8, 8))
            {
                image.SaveAsPng(png);
            }

            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/FileImport"))
            {
                await connection.SendAsync("SetParameters", Parameters("FileImport", "ThreeDeeModel"));
                agent.WaitForOutput("NSOpenPanel \"Import File\"");
                agent.Type(stl);
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");
                // An STL model is sent unchanged as the first frame.
                Assert.Equal(File.ReadAllBytes(stl), stream.Frames[0]);

                await connection.SendAsync("SetParameters", Parameters("FileImport", "ThreeDeeModel"));
                agent.WaitForOutput("OK " + stl);
                // The second panel must show the STL's folder, and choosing a PNG as a model must
                // end in Errored.
                agent.WaitForOutput("NSOpenPanel \"Import File\" (directory " + folder);
                agent.Type(png);
                var refused = await connection.ReceiveUntilAsync("Errored");
                // The error message must name the refused file.
                Assert.Contains("file import of file: " + png, refused.Messages.Last().GetProperty("ErrorMessage").GetString());
            }
        }

        [Fact]
        public async Task FileImport_makes_the_thumbnail_of_a_ply_whose_lines_end_with_carriage_returns()
        {
            var ply = Path.Combine(Directory.CreateTempSubdirectory("import").FullName, "arch.ply");
            // Every line ends with a carriage return and a line feed, and two vertices follow the
            // header; the thumbnail must still be made.
            File.WriteAllText(ply, "ply\r\nformat ascii 1.0\r\nelement vertex 2\r\nproperty float x\r\nproperty float y\r\nproperty float z\r\nend_header\r\n0 0 0\r\n1 1 0\r\n");

            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/FileImport"))
            {
                await connection.SendAsync("SetParameters", Parameters("FileImport", "ThreeDeeModel"));
                agent.WaitForOutput("NSOpenPanel \"Import File\"");
                agent.Type(ply);
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");

                Assert.Equal(new[] { "Initialized", "Armed" }.Concat(ImageStream), stream.Names);
                Assert.Equal((320, 240), (Image.Identify(stream.Frames[1]).Width, Image.Identify(stream.Frames[1]).Height));
            }
        }

        [Fact]
        public async Task Messages_whose_data_is_missing_or_not_json_are_logged_and_handled()
        {
            using (var agent = new AgentProcess())
            {
                using (var connection = await agent.ConnectAsync("/ImageRecovery"))
                {
                    // SetParameters with no data at all: ImageRecovery must still answer with
                    // AcquisitionComplete alone.
                    await connection.SendAsync("SetParameters");
                    Assert.Equal(new[] { "AcquisitionComplete" }, (await connection.ReceiveUntilAsync("AcquisitionComplete")).Names);
                }

                using (var connection = await agent.ConnectAsync("/SoftwareBridge"))
                {
                    await connection.SendAsync("OpenImage", "{not json");
                    // Data that is not JSON is logged as the string "null" and must not break the
                    // connection.
                    agent.WaitForOutput("SoftwareBridgeBehavior Messaged: {\"Message\":\"OpenImage\",\"Data\":\"null\"}");
                }
            }
        }

        [Fact]
        public async Task MultiFileImport_imports_every_chosen_image()
        {
            var folder = Directory.CreateTempSubdirectory("import").FullName;
            var png = Path.Combine(folder, "plate1.png");
            var jpeg = Path.Combine(folder, "plate2.jpg");
            using (var image = new Image<L8>(40, 30, new L8(120)))
            {
                image.SaveAsPng(png);
                image.SaveAsJpeg(jpeg);
            }

            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/MultiFileImport"))
            {
                // Built by hand, since the import uses a different device name and leaves out
                // IsSingleAcquisition.
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "PhosphorPlateFileImport", Category = "PhosphorPlate", ToothNumbers = new int[0] }));
                agent.WaitForOutput("NSOpenPanel \"Import File\"");
                // Both paths go on one typed line, split by " | ".
                agent.Type(png + " | " + jpeg);
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete");

                // Each chosen file gives one ImageReady followed by two binary frames, in the
                // order the files were chosen, and a single AcquisitionComplete ends the whole
                // stream.
                Assert.Equal(new[] { "Initialized", "Armed", "Triggered", "ImageReady", "binary", "binary", "ImageReady", "binary", "binary", "AcquisitionComplete" }, stream.Names);
                Assert.Equal(new[] { png, jpeg }, stream.Messages.Where(m => m.GetProperty("Message").GetString() == "ImageReady").Select(m => Attributes(m).GetProperty("ImportPath").GetString()));
            }
        }
    }
}
