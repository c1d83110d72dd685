/*
 * Runs acquisitions through the agent's /DigitalPanCeph and /IntraoralSensor endpoints and checks
 * what each device sends back. Most tests go through Acquire, which sends SetParameters, reads up
 * to AcquisitionComplete, checks the message order and the sizes of the image and its thumbnail,
 * and returns the ImageReady attributes for the test to check. The ini text and environment given
 * to AgentProcess choose the device settings and the failure a test expects. Folder makes the
 * correction folders that some ini settings point to.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Xunit;

namespace AcquisitionAgent.Tests
{
    // Acquisitions from the device SDK stand-ins in stubs/devices (installed by its install.sh): each is armed,
    // exposed a second later and delivers a generated image.
    [Collection("Agent")]
    public class DeviceTests
    {
        /// <summary>
        /// The names, in order, of a successful single acquisition. The two binary entries after
        /// ImageReady are the full image and then its thumbnail, which is the order Acquire reads
        /// them in.
        /// </summary>
        private static readonly string[] Stream = { "Initialized", "Armed", "Triggered", "ImageReady", "binary", "binary", "AcquisitionComplete" };

        // Acquires from the device and checks the messages and the image size; gives the ImageReady attributes.
        private static async Task<JsonElement> Acquire(AgentProcess agent, string endpoint, string name, string category, int width, int height)
        {
            using (var connection = await agent.ConnectAsync(endpoint))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = name, Category = category, ToothNumbers = new int[0], IsSingleAcquisition = true }));
                // 60 is the wait passed to ReceiveUntilAsync for the whole stream, which includes
                // the exposure a second after arming.
                var stream = await connection.ReceiveUntilAsync("AcquisitionComplete", 60);

                Assert.Equal(Stream, stream.Names);
                // Frames holds only the binary messages, so Frames[0] is the image and Frames[1]
                // its thumbnail. Identify reads the size from the header without decoding the
                // pixels.
                var image = Image.Identify(stream.Frames[0]);
                Assert.Equal((width, height), (image.Width, image.Height));
                var thumbnail = Image.Identify(stream.Frames[1]);
                // The thumbnail only has to fit within 320 by 240; its exact size is not checked.
                Assert.True(thumbnail.Width <= 320 && thumbnail.Height <= 240);
                // Messages holds the text messages, so index 3 is ImageReady. Its Data property is
                // itself a JSON string and is parsed a second time.
                return JsonDocument.Parse(stream.Messages[3].GetProperty("Data").GetString()).RootElement;
            }
        }

        /// <summary>
        /// Makes a new temporary folder with the prefix correction and an empty file for each name
        /// given. With no names the folder is empty, which gives the refusal test a correction path
        /// that holds no files.
        /// </summary>
        private static string Folder(params string[] files)
        {
            var folder = Directory.CreateTempSubdirectory("correction").FullName;
            foreach (var file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file), new byte[0]);
            }

            return folder;
        }

        [Theory]
        [InlineData("Panoramic", 1400, 700)]
        [InlineData("Cephalometric", 1000, 800)]
        public async Task PlanmecaProMax_takes_the_image_of_the_sensor_asked_for(string category, int width, int height)
        {
            using (var agent = new AgentProcess())
            {
                // Both sensors share /DigitalPanCeph and the category picks one of them. The size
                // checked in Acquire tells them apart: 1400 by 700 for Panoramic and 1000 by 800
                // for Cephalometric.
                var attributes = await Acquire(agent, "/DigitalPanCeph", "PlanmecaProMax", category, width, height);
                Assert.Equal(410, attributes.GetProperty("SoftwareVersion").GetInt32());
            }
        }

        [Theory]
        [InlineData("True", 2, 375, 500, 30)]
        [InlineData("False", 1, 750, 1000, 15)]
        public async Task PlanmecaProSensor_bins_as_set_and_turns_the_image_upright(string binned, int binning, int width, int height, double spacing)
        {
            using (var agent = new AgentProcess("[Digital Sensor]\nPlanmecaUseBinnedCapture = " + binned + "\n"))
            {
                var attributes = await Acquire(agent, "/IntraoralSensor", "PlanmecaProSensor", "DigitalSensor", width, height);
                // Binning 2 halves each side and doubles the pixel spacing, so 750 by 1000 at 15
                // becomes 375 by 500 at 30.
                Assert.Equal((binning, spacing), (attributes.GetProperty("BinningMode").GetInt32(), attributes.GetProperty("PixelSpacing").GetDouble()));
            }
        }

        // The correction file is the sensor's dark image: full size, 16-bit little-endian, named after its serial number.
        // Only the size-two sensor (Demoniac 900) is set to bin.
        [Theory]
        [InlineData("600", 1234567, 1050, 1580, 1050, 1580)]
        [InlineData("900", 12345678, 1368, 1896, 684, 948)]
        public async Task E2VIntraoral_corrects_and_sizes_the_image_with_the_settings_of_its_sensor_size(string sensor, int serial, int sensorWidth, int sensorHeight, int width, int height)
        {
            var folder = Folder();
            // Writes the dark image named after the serial. Each pixel is the same two bytes, so
            // the file is sensorWidth × sensorHeight × 2 bytes: 3,318,000 for the 1050 by 1580
            // sensor.
            File.WriteAllBytes(Path.Combine(folder, serial + ".raw"), Enumerable.Repeat(new byte[] { 0xE8, 0x03 }, sensorWidth * sensorHeight).SelectMany(b => b).ToArray());
            // Size-two binning is switched on in both cases, but only the 900 sensor's image is
            // expected halved, from 1368 by 1896 to 684 by 948.
            var ini = "[Digital Sensor]\ne2vCorrectionPath = " + folder + "\ne2vSizeTwoSensorBinning = True\n";
            using (var agent = new AgentProcess(ini, new Dictionary<string, string> { ["GALNEZO_E2V_SENSOR"] = sensor }))
            {
                var attributes = await Acquire(agent, "/IntraoralSensor", "E2VIntraoral", "DigitalSensor", width, height);
                Assert.Equal(serial.ToString(), attributes.GetProperty("SerialNumber").GetString());
            }
        }

        [Fact]
        public async Task E2VIntraoral_refuses_to_acquire_without_its_correction_file()
        {
            // Folder() gives a correction folder that exists but is empty, so no file matches the
            // sensor's serial.
            using (var agent = new AgentProcess("[Digital Sensor]\ne2vCorrectionPath = " + Folder() + "\n"))
            using (var connection = await agent.ConnectAsync("/IntraoralSensor"))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "E2VIntraoral", Category = "DigitalSensor" }));
                // The very first message received is the error; no Initialized or Armed comes
                // before it.
                var error = await connection.ReceiveMessageAsync();
                Assert.Equal(("Errored", "Correction files are not available."), (error.GetProperty("Message").GetString(), error.GetProperty("ErrorMessage").GetString()));
            }
        }

        [Fact]
        public async Task DexisPlatinum_falls_back_to_Fusion_with_the_correction_path_and_binning_set()
        {
            var ini = "[Digital Sensor]\nDexisForcePlatinumFallback = True\nDexisCorrectionFilePath = " + Folder("FP1234567.cal") + "\n";
            using (var agent = new AgentProcess(ini))
            {
                // The 650 by 850 size and the spacing of 39 come from the fallback path and its
                // binning, not from the device asked for.
                var attributes = await Acquire(agent, "/IntraoralSensor", "DexisPlatinum", "DigitalSensor", 650, 850);
                Assert.Equal(39, attributes.GetProperty("PixelSpacing").GetDouble());
            }
        }

        [Fact]
        public async Task A_Planmeca_acquisition_that_times_out_leaves_the_X_ray_unit_free()
        {
            // GALNEZO_NO_EXPOSURE keeps the device from being exposed, so each acquisition waits
            // until it times out.
            using (var agent = new AgentProcess(null, new Dictionary<string, string> { ["GALNEZO_NO_EXPOSURE"] = "1" }))
            {
                // All three run in turn on one agent, and two of them share /DigitalPanCeph. A
                // later one can only reach its own time out if the earlier one released the X-ray
                // unit.
                foreach (var (endpoint, name, category) in new[] { ("/DigitalPanCeph", "PlanmecaProMax", "Panoramic"), ("/IntraoralSensor", "PlanmecaProSensor", "DigitalSensor"), ("/DigitalPanCeph", "PlanmecaProMax", "Cephalometric") })
                {
                    using (var connection = await agent.ConnectAsync(endpoint))
                    {
                        await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = name, Category = category }));
                        var stream = await connection.ReceiveUntilAsync("Errored");
                        Assert.Equal("Acquisition time out.", stream.Messages.Last().GetProperty("ErrorMessage").GetString());
                    }
                }
            }
        }

        [Fact]
        public async Task Every_device_says_when_no_sensor_is_connected()
        {
            var ini = "[Digital Sensor]\nDexisForcePlatinumFallback = True\n";
            // GALNEZO_NO_DEVICE leaves no sensor to find. Each of the four devices is asked in
            // turn on the same agent and must end with the same error.
            using (var agent = new AgentProcess(ini, new Dictionary<string, string> { ["GALNEZO_NO_DEVICE"] = "1" }))
            {
                foreach (var (endpoint, name, category) in new[] { ("/DigitalPanCeph", "PlanmecaProMax", "Panoramic"), ("/IntraoralSensor", "PlanmecaProSensor", "DigitalSensor"), ("/IntraoralSensor", "E2VIntraoral", "DigitalSensor"), ("/IntraoralSensor", "DexisPlatinum", "DigitalSensor") })
                {
                    using (var connection = await agent.ConnectAsync(endpoint))
                    {
                        await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = name, Category = category }));
                        var stream = await connection.ReceiveUntilAsync("Errored");
                        Assert.Equal("No sensors are connected.", stream.Messages.Last().GetProperty("ErrorMessage").GetString());
                    }
                }
            }
        }
    }
}
