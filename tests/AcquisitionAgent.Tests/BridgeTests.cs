/*
 * Runs the bridge devices end to end against the stub services process, which is started once per
 * test class as a fixture, with a fresh agent for each test. BridgeServices launches the newest
 * built services dll with two free loopback ports and a temporary update folder. It captures the
 * process output and lets tests type console commands that prepare pending images or finished
 * acquisitions. Each test sends SetParameters built by Patient to an endpoint and compares the
 * received names with the expected stream. It then checks image attributes, image sizes and lines
 * printed by the agent or the services. Mark, called at the start of each test, limits the
 * services' WaitForOutput to that test's output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Xunit;

namespace AcquisitionAgent.Tests
{
    // The built stubs/Services, started once for the bridge tests: the DTX Studio Bridge (4433), the DTX Studio OPP
    // Web API (4435) and Shadewave on a free port.
    public sealed class BridgeServices : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Start index of the text WaitForOutput searches; only Mark changes it, always to the
        /// current end.
        /// </summary>
        private int _mark;

        public BridgeServices()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "GalneZo.sln")))
            {
                root = Path.GetDirectoryName(root);
            }

            // The newest services dll under bin is taken, as is done for the agent.
            var services = Directory.GetFiles(Path.Combine(root, "stubs", "Services", "bin"), "Services.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Both ports go on the command line; the URLs built from them are what tests hand to
            // the agent.
            var port = FreePort().ToString();
            ShadewaveUrl = "http://127.0.0.1:" + port;
            var updatePort = FreePort().ToString();
            UpdateUrl = "http://127.0.0.1:" + updatePort;
            UpdateFolder = Directory.CreateTempSubdirectory("update").FullName;
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { services, "--shadewave-port", port, "--update-port", updatePort, "--update-folder", UpdateFolder },
                WorkingDirectory = Path.GetDirectoryName(services),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Blocks until the host reports it has started, so no test connects before the stubs
            // listen; the mark is still 0 here, so the whole output is searched.
            WaitForOutput("Application started.");
        }

        public string ShadewaveUrl { get; }
        public string UpdateUrl { get; }
        public string UpdateFolder { get; }

        /// <summary>
        /// Binding port 0 lets the system choose an unused loopback port, which is read and
        /// released; nothing listens on it afterwards unless someone binds it, which the
        /// not-running test relies on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Forgets what the services printed so far.
        public void Mark()
        {
            // Example: with 500 characters printed so far, later searches start at index 500, so a
            // release line from an earlier test cannot satisfy a later one.
            lock (_output) _mark = _output.Length;
        }

        public void WaitForOutput(string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                string output;
                // Copies only the text after the mark, under the same lock the output handlers
                // take.
                lock (_output) output = _output.ToString(_mark, _output.Length - _mark);
                if (output.Contains(text))
                {
                    return;
                }

                // An exited services process fails at once, and the exception carries the output
                // since the mark.
                if (_process.HasExited || DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("The services did not print \"" + text + "\":\n" + output);
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Console lines drive the stubs; IOSENSOR, IOCAMERA and FINISH IOSENSOR prepare a pending
        /// image or a finished acquisition before the agent connects.
        /// </summary>
        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Kills the whole process tree because the services are never told to quit, and waits
            // for the exit before disposing.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// In the Agent collection, so no other agent test runs at the same time; IClassFixture gives
    /// every test of the class the same services instance, disposed after the last test.
    /// </summary>
    [Collection("Agent")]
    public class BridgeTests : IClassFixture<BridgeServices>
    {
        /// <summary>
        /// The order a full acquisition produces, which is four messages, two binary frames, then
        /// AcquisitionComplete; tests drop an entry a scenario skips, such as Initialized when an
        /// image is pending.
        /// </summary>
        private static readonly string[] ImageStream = { "Initialized", "Armed", "Triggered", "ImageReady", "binary", "binary", "AcquisitionComplete" };
        private readonly BridgeServices _services;

        public BridgeTests(BridgeServices services)
        {
            _services = services;
            // xUnit creates a new test class instance for each test, so this marks where each
            // test's services output begins.
            services.Mark();
        }

        /// <summary>
        /// Builds the SetParameters or OpenImage data as JSON text; name selects the device and
        /// PreferredPatientId is "P-" plus that name, which the log lines checked below repeat, and
        /// a null dateOfBirth is written as null.
        /// </summary>
        private static string Patient(string name, string category = null, bool isImageAcquisition = true, string bridgeKey = null, long? dateOfBirth = 327456000000L)
        {
            return JsonSerializer.Serialize(new
            {
                Name = name, Category = category, BridgeKey = bridgeKey, PreferredPatientId = "P-" + name, FirstName = "Kari", LastName = "Nordmann",
                DateOfBirth = dateOfBirth, Gender = "F", IsSingleAcquisition = true, IsImageAcquisition = isImageAcquisition
            });
        }

        private static JsonElement Attributes(JsonElement imageReady)
        {
            // The ImageReady data is itself JSON text holding the image attributes.
            return JsonDocument.Parse(imageReady.GetProperty("Data").GetString()).RootElement;
        }

        private static async Task<(string[] Names, JsonElement[] Messages, byte[][] Frames)> Acquire(AgentProcess agent, string endpoint, string parameters)
        {
            // The connection is disposed after AcquisitionComplete; an Errored reply throws from
            // ReceiveUntilAsync instead.
            using (var connection = await agent.ConnectAsync(endpoint))
            {
                await connection.SendAsync("SetParameters", parameters);
                return await connection.ReceiveUntilAsync("AcquisitionComplete");
            }
        }

        private static async Task<JsonElement> Open(AgentProcess agent, string openImage)
        {
            using (var connection = await agent.ConnectAsync("/SoftwareBridge"))
            {
                await connection.SendAsync("OpenImage", openImage);
                // Returns only the first reply, which tests expect to be ImageOpened.
                return await connection.ReceiveMessageAsync();
            }
        }

        [Fact]
        public async Task DexisPlatinum_takes_an_exposure_through_the_DTX_Studio_Bridge()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/IntraoralSensor", Patient("DexisPlatinum", "DigitalSensor"));

                Assert.Equal(ImageStream, stream.Names);
                // Messages[3] is ImageReady because Initialized, Armed, Triggered and ImageReady
                // are the first four JSON messages and binary frames are kept out of Messages.
                Assert.Equal("DXP-20931", Attributes(stream.Messages[3]).GetProperty("SerialNumber").GetString());
                Assert.Equal(39, Attributes(stream.Messages[3]).GetProperty("PixelSpacing").GetDouble());
                // Image.Identify reads the size from the image header, and the first binary frame
                // must be 480 wide and 640 high.
                Assert.Equal((480, 640), (Image.Identify(stream.Frames[0]).Width, Image.Identify(stream.Frames[0]).Height));
                // The services must report that the sensor was released once the acquisition ends.
                _services.WaitForOutput("the DEXIS Platinum released");
            }
        }

        [Fact]
        public async Task DexisPlatinum_delivers_the_image_pending_in_DTX_Studio_and_releases_the_sensor()
        {
            // The stub takes an image and keeps it pending before any agent starts.
            _services.Type("IOSENSOR");
            _services.WaitForOutput("took an image, kept pending");
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/IntraoralSensor", Patient("DexisPlatinum", "DigitalSensor"));

                // With an image pending, the stream starts at Armed and has no Initialized.
                Assert.Equal(ImageStream.Skip(1), stream.Names);
                _services.WaitForOutput("1 pending image(s) of the DEXIS Platinum collected");
                _services.WaitForOutput("the DEXIS Platinum released");
            }
        }

        [Fact]
        public async Task DexisPlatinum_turns_the_image_of_a_finished_acquisition_upright()
        {
            // The stub's acquisition has already finished with its images when the agent connects.
            _services.Type("FINISH IOSENSOR");
            _services.WaitForOutput("ends with its images");
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/IntraoralSensor", Patient("DexisPlatinum", "DigitalSensor"));

                Assert.Equal(ImageStream, stream.Names);
                // The delivered image has the same 480 by 640 portrait size as a live exposure.
                Assert.Equal((480, 640), (Image.Identify(stream.Frames[0]).Width, Image.Identify(stream.Frames[0]).Height));
            }
        }

        [Fact]
        public async Task An_aborted_sensor_acquisition_releases_the_sensor()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/IntraoralSensor"))
            {
                await connection.SendAsync("SetParameters", Patient("DexisPlatinum", "DigitalSensor"));
                // ReceiveUntilAsync stops at Armed, leaving the acquisition waiting when the
                // cancel is sent.
                Assert.Equal(new[] { "Initialized", "Armed" }, (await connection.ReceiveUntilAsync("Armed")).Names);
                await connection.SendAsync("CancelAcquisition");

                // The cancellation shows in the agent's log, and the services must still release
                // the sensor.
                agent.WaitForOutput("IntraoralSensorBehavior acquisition cancelled.");
                _services.WaitForOutput("the DEXIS Platinum released");
            }
        }

        [Fact]
        public async Task DexisDexcam4_takes_a_picture_through_the_DTX_Studio_Bridge()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/LegacyIntraoralCamera", Patient("DexisDexcam4", "IntraoralCamera"));

                Assert.Equal(ImageStream, stream.Names);
                Assert.Equal("DC4-11872", Attributes(stream.Messages[3]).GetProperty("SerialNumber").GetString());
                // The camera's pixel spacing is 0.05, against 39 for the sensor test.
                Assert.Equal(0.05, Attributes(stream.Messages[3]).GetProperty("PixelSpacing").GetDouble());
            }
        }

        [Fact]
        public async Task DexisCariVu_delivers_the_picture_pending_in_DTX_Studio()
        {
            // The camera command leaves a picture pending; unlike the pending sensor case, the
            // full stream with Initialized is expected.
            _services.Type("IOCAMERA");
            _services.WaitForOutput("took an image, kept pending");
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/LegacyIntraoralCamera", Patient("DexisCariVu", "IntraoralCamera"));

                Assert.Equal(ImageStream, stream.Names);
                _services.WaitForOutput("1 pending image(s) of the DEXIS DexCAM 4 collected");
            }
        }

        [Fact]
        public async Task RomexisSoftware_imports_the_new_Romexis_image_and_opens_it_in_Romexis()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/SoftwareBridge", Patient("RomexisSoftware", "DigitalSensor"));

                Assert.Equal(ImageStream, stream.Names);
                // ImageReady carries BridgeTeeth and BridgeKey, and the key "1001" is sent back
                // below with OpenImage.
                Assert.Equal(new[] { 11 }, Attributes(stream.Messages[3]).GetProperty("BridgeTeeth").EnumerateArray().Select(t => t.GetInt32()));
                Assert.Equal("1001", Attributes(stream.Messages[3]).GetProperty("BridgeKey").GetString());
                // This import is checked in the agent's own output, not in the services'.
                agent.WaitForOutput("Romexis: patient P-RomexisSoftware Nordmann, Kari, born 19800518");

                // Open sends the patient with the bridge key and no category, and ImageOpened must
                // be the reply.
                Assert.Equal("ImageOpened", (await Open(agent, Patient("RomexisSoftware", bridgeKey: "1001"))).GetProperty("Message").GetString());
                agent.WaitForOutput("Romexis opened image 1001 of patient P-RomexisSoftware");
            }
        }

        [Fact]
        public async Task RomexisSoftware_imports_and_opens_an_image_of_a_patient_without_a_date_of_birth()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/SoftwareBridge", Patient("RomexisSoftware", "DigitalSensor", dateOfBirth: null));

                Assert.Equal(ImageStream, stream.Names);
                // With no date of birth the agent's line ends right after "born ", so the newline
                // is part of the awaited text.
                agent.WaitForOutput("Romexis: patient P-RomexisSoftware Nordmann, Kari, born \n");
                Assert.Equal("ImageOpened", (await Open(agent, Patient("RomexisSoftware", bridgeKey: "1001", dateOfBirth: null))).GetProperty("Message").GetString());
            }
        }

        [Fact]
        public async Task RomexisSoftware_imports_a_new_3D_model_as_a_model()
        {
            using (var agent = new AgentProcess())
            {
                // isImageAcquisition false with category ThreeDeeModel asks for a model instead of
                // an image.
                var stream = await Acquire(agent, "/SoftwareBridge", Patient("RomexisSoftware", "ThreeDeeModel", isImageAcquisition: false));

                Assert.Equal(ImageStream, stream.Names);
                // The first binary frame starts with ASCII text, decoded here only to check its
                // prefix.
                Assert.StartsWith("Romexis model", Encoding.ASCII.GetString(stream.Frames[0]));
                // The frame must be exactly 84 + 8 * 50 = 484 bytes long.
                Assert.Equal(84 + 8 * 50, stream.Frames[0].Length);
            }
        }

        [Fact]
        public async Task DtxStudioSoftware_imports_the_new_DTX_Studio_image_and_shows_it_in_DTX_Studio()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/SoftwareBridge", Patient("DtxStudioSoftware", "DigitalSensor"));

                Assert.Equal(ImageStream, stream.Names);
                Assert.Equal(new[] { 11 }, Attributes(stream.Messages[3]).GetProperty("BridgeTeeth").EnumerateArray().Select(t => t.GetInt32()));
                // The key is read from the reply, not fixed, and must reappear in the services'
                // show line.
                var key = Attributes(stream.Messages[3]).GetProperty("BridgeKey").GetString();

                Assert.Equal("ImageOpened", (await Open(agent, Patient("DtxStudioSoftware", bridgeKey: key))).GetProperty("Message").GetString());
                _services.WaitForOutput($"DTX Studio shows image {key} of patient P-DtxStudioSoftware");
            }
        }

        [Fact]
        public async Task ShadewaveSoftware_imports_the_shade_photo_of_the_opened_session_and_opens_its_case()
        {
            // The settings file points the agent at the stub's ShadewaveUrl.
            using (var agent = new AgentProcess("[Software Bridge]\nShadewaveURL = " + _services.ShadewaveUrl + "\n"))
            {
                var stream = await Acquire(agent, "/SoftwareBridge", Patient("ShadewaveSoftware", "IntraoralCamera"));

                // This flow sends no Triggered, so ImageReady is Messages[2] rather than
                // Messages[3].
                Assert.Equal(ImageStream.Where(name => name != "Triggered"), stream.Names);
                // Only the prefix of the session page is awaited, since the rest of that path is
                // not known to the test.
                agent.WaitForOutput("Google Chrome opened " + _services.ShadewaveUrl + "/session/");
                var key = Attributes(stream.Messages[2]).GetProperty("BridgeKey").GetString();

                using (var connection = await agent.ConnectAsync("/SoftwareBridge"))
                {
                    await connection.SendAsync("OpenImage", Patient("ShadewaveSoftware", bridgeKey: key));
                    // No reply message is read; the agent's log must show the case page for the
                    // key opened with status 200.
                    agent.WaitForOutput($"Google Chrome opened {_services.ShadewaveUrl}/case/{key}: 200");
                }
            }
        }

        [Fact]
        public async Task A_Shadewave_service_that_is_not_running_is_reported()
        {
            // FreePort returns a port nothing listens on, so the agent's request to that URL is
            // refused.
            using (var agent = new AgentProcess("[Software Bridge]\nShadewaveURL = http://127.0.0.1:" + BridgeServices.FreePort() + "\n"))
            using (var connection = await agent.ConnectAsync("/SoftwareBridge"))
            {
                await connection.SendAsync("SetParameters", Patient("ShadewaveSoftware", "IntraoralCamera"));
                // ReceiveMessageAsync is used instead of Acquire, which would throw on Errored;
                // the reply's ErrorMessage must mention the refused connection.
                var error = await connection.ReceiveMessageAsync();

                Assert.Equal("Errored", error.GetProperty("Message").GetString());
                Assert.Contains("Connection refused", error.GetProperty("ErrorMessage").GetString());
            }
        }
    }
}
