/*
 * Runs acquisitions through a separate agent process against each vendor device endpoint, then
 * checks the message names, the pixel size of the first frame and that the vendor's working files
 * are gone. Acquire opens one connection per call, sends SetParameters for a single acquisition
 * and collects messages until AcquisitionComplete. Hidden renames program bundles for the length
 * of a test so the agent has to fall back to another program. For the serial-button camera,
 * PtyPair opens a socat pseudo-terminal pair: the agent is configured with one end, the test
 * writes button states into the other and scans /proc to see whether the agent holds the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Xunit;

namespace AcquisitionAgent.Tests
{
    // The devices driven by vendor programs (the stand-ins in stubs/macOS) and the HD1 camera's serial buttons.
    [Collection("Agent")]
    public class VendorTests
    {
        /// <summary>
        /// Compared element by element with the received names, so an extra, missing or reordered
        /// message fails the test; index 3 is ImageReady, which the plate tests read attributes
        /// from.
        /// </summary>
        private static readonly string[] ImageStream = { "Initialized", "Armed", "Triggered", "ImageReady", "binary", "binary", "AcquisitionComplete" };
        /// <summary>
        /// Built from the current user name; the vendor folders that the sensor and plate tests
        /// expect to be emptied sit under it.
        /// </summary>
        private static readonly string UserDocuments = $"/Users/{Environment.UserName}/Documents";
        /// <summary>
        /// The camera program bundle that the fallback test renames with Hidden.
        /// </summary>
        private const string Avam = "/Applications/ACTEON/AVAM/AVAM.app";

        /// <summary>
        /// The connection is disposed on return, so each call is a session of its own. FirstName
        /// carries embedded double quotes, and the plate test later expects them to be absent from
        /// the agent's log. Tests index the returned arrays by position.
        /// </summary>
        private static async Task<(string[] Names, JsonElement[] Messages, byte[][] Frames)> Acquire(AgentProcess agent, string endpoint, string name, string category)
        {
            using (var connection = await agent.ConnectAsync(endpoint))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = name, Category = category, FirstName = "Kari \"K\"", LastName = "Nordmann", ToothNumbers = new int[0], IsSingleAcquisition = true }));
                return await connection.ReceiveUntilAsync("AcquisitionComplete");
            }
        }

        /// <summary>
        /// Image.Identify reads only the image header, so no pixels are decoded; the tuple is
        /// (width, height), so (30, 40) means 30 wide and 40 high.
        /// </summary>
        private static (int, int) Size(byte[] image)
        {
            var info = Image.Identify(image);
            return (info.Width, info.Height);
        }

        // Moves installed vendor programs aside for the length of a test.
        private sealed class Hidden : IDisposable
        {
            private readonly string[] _programs;

            /// <summary>
            /// Each directory is renamed to its name plus ".hidden", in the order given; Dispose
            /// renames them back, so a using block restores them even when the test fails.
            /// </summary>
            public Hidden(params string[] programs)
            {
                _programs = programs;
                Array.ForEach(programs, program => Directory.Move(program, program + ".hidden"));
            }

            public void Dispose() => Array.ForEach(_programs, program => Directory.Move(program + ".hidden", program));
        }

        [Fact]
        public async Task SoProSoPix_sends_the_exposure_SOPIX2_writes_and_removes_it()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/IntraoralSensor", "SoProSoPix", "DigitalSensor");

                Assert.Equal(ImageStream, stream.Names);
                Assert.Equal((30, 40), Size(stream.Frames[0]));
                // Directory.GetFiles throws on a missing directory, so this also requires the
                // vendor folder to still exist after the acquisition.
                Assert.Empty(Directory.GetFiles(Path.Combine(UserDocuments, "SOPIX2")));
            }
        }

        [Fact]
        public async Task SoProPsPix_sends_the_scanned_plate_upright_with_its_nfo_attributes_and_removes_its_files()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/PhosphorPlate", "SoProPsPix", "PhosphorPlate");

                Assert.Equal(ImageStream, stream.Names);
                // The Data property holds JSON as a string, so it is parsed a second time to reach
                // the attributes.
                var attributes = JsonDocument.Parse(stream.Messages[3].GetProperty("Data").GetString()).RootElement;
                // One tuple comparison checks all four fields at once; PixelSpacing is read as a
                // number, the others as strings.
                Assert.Equal(("PSP2-00417", "2", "800", 31.75), (attributes.GetProperty("SerialNumber").GetString(), attributes.GetProperty("Size").GetString(), attributes.GetProperty("Resolution").GetString(), attributes.GetProperty("PixelSpacing").GetDouble()));
                Assert.Equal((30, 40), Size(stream.Frames[0]));
                Assert.Empty(Directory.GetFiles(Path.Combine(UserDocuments, "PSPIX2")));
                // The logged name has no quotes, although Acquire put them into FirstName.
                agent.WaitForOutput("MAP2M scanned a plate of Kari K Nordmann");
            }
        }

        [Fact]
        public async Task SoProPsPix_reads_the_pixel_spacing_under_a_comma_decimal_locale()
        {
            // Null leaves out the configuration text that other tests pass first. The LANG value
            // selects a locale whose decimal separator is a comma, and the spacing must still come
            // out as 31.75 rather than being misread.
            using (var agent = new AgentProcess(null, new Dictionary<string, string> { ["LANG"] = "de_DE.UTF-8" }))
            {
                var stream = await Acquire(agent, "/PhosphorPlate", "SoProPsPix", "PhosphorPlate");

                var attributes = JsonDocument.Parse(stream.Messages[3].GetProperty("Data").GetString()).RootElement;
                Assert.Equal(31.75, attributes.GetProperty("PixelSpacing").GetDouble());
            }
        }

        [Fact]
        public async Task SoProActeon_sends_the_picture_AVAM_writes_to_the_shared_folder()
        {
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/LegacyIntraoralCamera", "SoProActeon", "IntraoralCamera");

                Assert.Equal(ImageStream, stream.Names);
                // This program's frame is 48x36 while the fallback program's in the next test is
                // 40x30, so the size shows which program took the picture.
                Assert.Equal((48, 36), Size(stream.Frames[0]));
                Assert.Empty(Directory.GetFiles("/Users/Shared", "AVAM_*"));
            }
        }

        [Fact]
        public async Task SoProActeon_without_AVAM_opens_SOPRO_Capture_beside_the_screen()
        {
            // Disposal runs in reverse order: the agent exits first and only then is the bundle
            // renamed back, so the program is absent for the agent's whole lifetime.
            using (new Hidden(Avam))
            using (var agent = new AgentProcess())
            {
                var stream = await Acquire(agent, "/LegacyIntraoralCamera", "SoProActeon", "IntraoralCamera");

                Assert.Equal(ImageStream, stream.Names);
                Assert.Equal((40, 30), Size(stream.Frames[0]));
                // Only the start of the file path is checked, since the rest of the name is not
                // fixed.
                agent.WaitForOutput("SOPRO Capture at 1280,300 (640x480) took a picture into /Users/Shared/Image_");
                Assert.Empty(Directory.GetFiles("/Users/Shared", "Image_*"));
            }
        }

        [Fact]
        public async Task DigitalDocIris_sends_the_snapshot_VideoGlide_writes_to_Documents()
        {
            using (var agent = new AgentProcess())
            {
                // Created in advance under the agent's Home; GetFiles below would throw if the
                // folder were missing.
                var documents = Directory.CreateDirectory(Path.Combine(agent.Home, "Documents")).FullName;
                var stream = await Acquire(agent, "/LegacyIntraoralCamera", "DigitalDocIris", "IntraoralCamera");

                Assert.Equal(ImageStream, stream.Names);
                Assert.Equal((32, 24), Size(stream.Frames[0]));
                Assert.Empty(Directory.GetFiles(documents));
            }
        }

        // A socat pseudo-terminal pair: Port for the agent, and the other end, where the test plays the camera.
        private sealed class PtyPair : IDisposable
        {
            /// <summary>
            /// With -d -d socat logs a "PTY is &lt;path&gt;" line on stderr for each end it
            /// creates; raw and echo=0 pass bytes through without line editing or echo.
            /// </summary>
            private readonly Process _socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") { RedirectStandardError = true });
            private readonly FileStream _camera;

            public PtyPair()
            {
                var ptys = new List<string>();
                // Reads stderr until two paths are collected; a null line means socat has ended,
                // which throws instead of looping forever.
                while (ptys.Count < 2)
                {
                    var match = Regex.Match(_socat.StandardError.ReadLine() ?? throw new Exception("socat ended."), "PTY is (\\S+)");
                    if (match.Success)
                    {
                        ptys.Add(match.Groups[1].Value);
                    }
                }

                // The first end goes to the agent; the second is opened write-only so the test can
                // send button states as the camera.
                Port = ptys[0];
                _camera = new FileStream(ptys[1], FileMode.Open, FileAccess.Write);
            }

            public string Port { get; }

            /// <summary>
            /// Four bytes ending in 1 mark the button down and four zero bytes mark it up, with the
            /// given gap between them; the theory uses 0 ms for a short press and 300 ms for a long
            /// one.
            /// </summary>
            public void Press(int milliseconds)
            {
                _camera.Write(new byte[] { 0, 0, 0, 1 });
                // Flushing before the sleep makes the press reach the terminal before the wait
                // begins.
                _camera.Flush();
                Thread.Sleep(milliseconds);
                _camera.Write(new byte[] { 0, 0, 0, 0 });
                _camera.Flush();
            }

            // Whether a process other than socat has the port open, after waiting up to two seconds for it to be so.
            public bool IsOpen(bool waitingFor)
            {
                // Starting opposite to the awaited value makes the loop run at least once; it
                // stops once open equals waitingFor or after 20 tries 100 ms apart. IsOpen(false)
                // thus returns false when the port was closed within two seconds, and true if it
                // is still held.
                var open = !waitingFor;
                for (var i = 0; i < 20 && open != waitingFor; i++, Thread.Sleep(100))
                {
                    // Socat's own entry is skipped because it holds both ends; every other /proc
                    // directory is searched for a file descriptor whose link target is Port.
                    open = Directory.GetDirectories("/proc").Where(p => p != "/proc/" + _socat.Id).Any(p =>
                    {
                        try
                        {
                            return Directory.GetFiles(Path.Combine(p, "fd")).Any(fd => new FileInfo(fd).LinkTarget == Port);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // Processes that exit mid-scan or whose descriptors cannot be read
                            // count as not holding the port.
                            return false;
                        }
                    });
                }

                return open;
            }

            public void Dispose()
            {
                // The camera end is closed before socat is killed, so the write handle does not
                // outlive the pair.
                _camera.Dispose();
                _socat.Kill();
                _socat.Dispose();
            }
        }

        /// <summary>
        /// With no extra section the presses map to ButtonThree and ButtonFour; the section setting
        /// GalneZoHD1 to False maps them to ButtonOne and ButtonTwo.
        /// </summary>
        [Theory]
        [InlineData("", "ButtonThree", "ButtonFour")]
        [InlineData("[Alternate Button Workflow]\nGalneZoHD1 = False\n", "ButtonOne", "ButtonTwo")]
        public async Task GalneZoHD1_sends_short_and_long_presses_of_its_serial_buttons(string ini, string shortPress, string longPress)
        {
            // The agent's configuration names the first pty end as its port; disposal runs
            // connection, agent, then the pty pair.
            using (var pty = new PtyPair())
            using (var agent = new AgentProcess("[Intraoral Camera]\nGalneZoPort = " + pty.Port + "\n" + ini))
            using (var connection = await agent.ConnectAsync("/IntraoralCamera"))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "GalneZoHD1", Category = "IntraoralCamera" }));
                // Waits for the agent to open the port before the first press is written.
                Assert.True(pty.IsOpen(true));
                pty.Press(0);
                Assert.Equal(shortPress, (await connection.ReceiveMessageAsync(10)).GetProperty("Message").GetString());
                pty.Press(300);
                Assert.Equal(longPress, (await connection.ReceiveMessageAsync(10)).GetProperty("Message").GetString());
            }
        }

        [Fact]
        public async Task GalneZoHD1_closes_its_port_on_cancel_and_GenericIntraoralCamera_opens_none()
        {
            using (var pty = new PtyPair())
            using (var agent = new AgentProcess("[Intraoral Camera]\nGalneZoPort = " + pty.Port + "\n"))
            using (var connection = await agent.ConnectAsync("/IntraoralCamera"))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "GenericIntraoralCamera", Category = "IntraoralCamera" }));
                // Waiting for this log line means the agent has reached its button setup, so the
                // false result below shows it opened no port rather than not yet; IsOpen(true)
                // spends its full two seconds here.
                agent.WaitForOutput("Opening button interface for GenericIntraoralCamera.");
                Assert.False(pty.IsOpen(true));

                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "GalneZoHD1", Category = "IntraoralCamera" }));
                Assert.True(pty.IsOpen(true));
                await connection.SendAsync("CancelAcquisition");
                // Waits up to two seconds for the agent to release the port after the cancel.
                Assert.False(pty.IsOpen(false));
            }
        }

        [Fact]
        public async Task GalneZoHD1_logs_a_serial_port_that_does_not_exist()
        {
            using (var agent = new AgentProcess("[Intraoral Camera]\nGalneZoPort = /dev/ttyGalneZoGone\n"))
            using (var connection = await agent.ConnectAsync("/IntraoralCamera"))
            {
                await connection.SendAsync("SetParameters", JsonSerializer.Serialize(new { Name = "GalneZoHD1", Category = "IntraoralCamera" }));
                // The failure and the port name are checked as two separate log lines.
                agent.WaitForOutput("Serial task faulted.");
                agent.WaitForOutput("port '/dev/ttyGalneZoGone'");
            }
        }
    }
}
