/*
 * xUnit tests that each start a fresh agent and check it from outside. They cover four things:
 * every endpoint accepts a WebSocket connection, and quitting returns exit code 0 and leaves a
 * settings file and one log. ListDevices reflects the simulation setting, and CompressImage gzips
 * the binary frame sent before it. All test classes in the Agent collection run one at a time,
 * since every agent binds the same fixed port.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace AcquisitionAgent.Tests
{
    /// <summary>
    /// Disabling parallelization keeps this collection from running beside any other, so two agents
    /// do not compete for the fixed port.
    /// </summary>
    [CollectionDefinition("Agent", DisableParallelization = true)]
    public class AgentCollection
    {
    }

    [Collection("Agent")]
    public class AgentTests
    {
        private static readonly string[] Endpoints =
        {
            "/Agent", "/Cache", "/DigitalPanCeph", "/FileImport", "/ImageRecovery", "/IntraoralCamera", "/IntraoralSensor", "/LegacyIntraoralCamera",
            "/MultiFileImport", "/PhosphorPlate", "/PhosphorPlateSimulation", "/Share", "/Simulation", "/SoftwareBridge", "/Sync", "/Utility"
        };

        [Fact]
        public async Task The_agent_serves_every_endpoint_logs_and_saves_its_settings_at_quit()
        {
            using (var agent = new AgentProcess())
            {
                foreach (var endpoint in Endpoints)
                {
                    // Connecting and disposing at once is enough, because ConnectAsync throws when
                    // an endpoint refuses the handshake.
                    using (await agent.ConnectAsync(endpoint))
                    {
                    }
                }

                // No settings file existed at start, so a [Debug] section shows the agent wrote
                // its settings on quit; Single also requires exactly one matching log file.
                Assert.Equal(0, agent.Quit());
                Assert.Contains("[Debug]", File.ReadAllText(agent.IniPath));
                Assert.Contains("Application exit.", File.ReadAllText(Directory.GetFiles(agent.AppDataPath, "Acquisition Agent_*.txt").Single()));
            }
        }

        /// <summary>
        /// With no settings file the simulators are absent, while enabling simulation devices adds
        /// both the Simulation device and the /PhosphorPlateSimulation endpoint.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("[Simulation]\nEnableSimulationDevices = True\n", true)]
        public async Task ListDevices_answers_the_devices_with_the_simulators_when_the_settings_enable_them(string ini, bool simulators)
        {
            using (var agent = new AgentProcess(ini))
            using (var connection = await agent.ConnectAsync("/Agent"))
            {
                await connection.SendAsync("ListDevices");
                var answer = await connection.ReceiveMessageAsync();

                Assert.Equal("ListDevices", answer.GetProperty("Message").GetString());
                // Data holds the device list as JSON text, so it is parsed a second time here.
                var devices = JsonDocument.Parse(answer.GetProperty("Data").GetString()).RootElement.EnumerateArray().ToArray();
                var fileImport = devices.First(d => d.GetProperty("Name").GetString() == "FileImport");
                Assert.Equal("/FileImport", fileImport.GetProperty("Endpoint").GetString());
                Assert.Contains("Panoramic", fileImport.GetProperty("Categories").EnumerateArray().Select(c => c.GetString()));
                Assert.Equal(simulators, devices.Any(d => d.GetProperty("Name").GetString() == "Simulation"));
                Assert.Equal(simulators, devices.Any(d => d.GetProperty("Endpoint").GetString() == "/PhosphorPlateSimulation"));
            }
        }

        [Fact]
        public async Task CompressImage_answers_the_gzip_of_the_frame_it_was_sent_and_errs_without_one()
        {
            using (var agent = new AgentProcess())
            using (var connection = await agent.ConnectAsync("/Utility"))
            {
                await connection.SendAsync("CompressImage");
                // With no binary frame sent yet, the command is answered with Errored;
                // ReceiveMessageAsync is used because ReceiveUntilAsync would throw on it.
                var error = await connection.ReceiveMessageAsync();
                Assert.Equal("Errored", error.GetProperty("Message").GetString());

                // 5000 bytes of the pattern 0 to 6 repeated, sent before the command so that it is
                // the frame to compress.
                var image = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
                await connection.SendAsync(image);
                await connection.SendAsync("CompressImage");
                // Bytes is null if a text message arrives instead, and the decompression below
                // then fails.
                var compressed = (await connection.ReceiveAsync()).Bytes;

                using (var zipStream = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
                using (var decompressed = new MemoryStream())
                {
                    zipStream.CopyTo(decompressed);
                    Assert.Equal(image, decompressed.ToArray());
                }
            }
        }
    }
}
