/*
 * Drives the agent's preferences dialog and update check with text typed into the agent process,
 * then checks its output and the ini file it writes. A typed command is either "set <control>
 * <value>" followed by that control's action, or an action name alone, and WaitForOutput blocks
 * until the agent prints the given text. The update tests serve a Version.txt and an installer
 * from the BridgeServices fixture's folder and point the agent at its URL. The last test runs the
 * minimum check inside the test process.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace AcquisitionAgent.Tests
{
    [Collection("Agent")]
    public class PreferencesTests : IClassFixture<BridgeServices>
    {
        private readonly BridgeServices _services;

        public PreferencesTests(BridgeServices services)
        {
            _services = services;
        }

        private AgentProcess StartWithUpdates(string minimum, string current, string url = null)
        {
            File.WriteAllText(Path.Combine(_services.UpdateFolder, "Version.txt"), $"[Version]\nMinimum = {minimum}\nCurrent = {current}\n");
            File.WriteAllBytes(Path.Combine(_services.UpdateFolder, "Acquisition Agent Installer.pkg"), new byte[200000]);
            var agent = new AgentProcess($"[Auto Update]\nAutoUpdateUrl = {url ?? _services.UpdateUrl}\n");
            agent.Type("preferencesDialog:");
            agent.WaitForOutput("VersionTextField NSTextField StringValue=\"1.0.0.0\"");
            return agent;
        }

        [Fact]
        public void Preferences_show_the_settings_and_write_the_changed_ones()
        {
            using (var agent = new AgentProcess())
            {
                agent.Type("preferencesDialog:");
                agent.WaitForOutput("VersionTextField NSTextField StringValue=\"1.0.0.0\"");
                Assert.Contains("PlanmecaBinnedButton NSButton State=On", agent.Output);
                Assert.Contains("Hd1PortPopUpButton NSPopUpButton items: *0 \"Auto-Detect\"", agent.Output);
                Assert.Contains("\"Planmeca ProMax\"", agent.Output);

                agent.Type("set PlanmecaBinnedButton 0");
                agent.Type("PlanmecaBinnedButtonClicked:");
                agent.Type("set DexisBinnedButton 0");
                agent.Type("DexisBinnedButtonClicked:");
                // Index 0 of the port pop-up is Auto-Detect, which the ini stores as an empty
                // GalneZoPort.
                agent.Type("set Hd1PortPopUpButton 0");
                agent.Type("Hd1PortPopUpButtonSelected:");
                agent.Type("set DevicePopUpButton Planmeca ProMax");
                agent.Type("DevicePopUpButtonSelected:");
                agent.Type("set JpegButton 0");
                agent.Type("JpegButtonClicked:");
                agent.Type("ShowLogFilesClicked:");
                agent.WaitForOutput("open: " + agent.AppDataPath);
                agent.Type("CheckForUpdatesClicked:");
                // This agent's ini has no update URL, so the check stops with this message.
                agent.WaitForOutput("cannot be performed because the Acquisition Agent has not been used on this computer yet");
                Assert.Equal(0, agent.Quit());

                // Carriage returns are dropped so that the assertions can match on \n line ends.
                var ini = File.ReadAllText(agent.IniPath).Replace("\r", "");
                Assert.Contains("PlanmecaUseBinnedCapture = False", ini);
                Assert.Contains("DexisUseBinnedCapture = False", ini);
                Assert.Contains("GalneZoPort = \n", ini);
                Assert.Contains("[Jpeg Compression]\nPlanmecaProMax = False", ini);
            }
        }

        [Fact]
        public void A_newer_version_is_downloaded_to_the_desktop_opened_and_the_agent_quits()
        {
            using (var agent = StartWithUpdates("0.1.0.0", "2.0.0.0"))
            {
                agent.Type("CheckForUpdatesClicked:");
                agent.WaitForOutput("window \"AutoUpdateWindow\"");
                agent.Type("ClickDownload:");
                var installer = Path.Combine(agent.Home, "Desktop", "Acquisition Agent Installer.pkg");
                agent.WaitForOutput("open: " + installer);
                agent.WaitForOutput("Application exit.");
                // The saved file must be the whole 200000-byte installer.
                Assert.Equal(200000, new FileInfo(installer).Length);
            }
        }

        [Theory]
        [InlineData("1.0.0.0", null, "There are no updates available")]
        [InlineData("2.0.0.0", "http://127.0.0.1:9", "An error occurred checking for acquisition agent updates")]
        public void Without_a_newer_reachable_version_the_check_says_so(string current, string url, string alert)
        {
            // When Current equals the agent's version, the check finds no update. When Current is
            // newer but the URL's address has nothing listening, the check shows the error alert
            // instead.
            using (var agent = StartWithUpdates("0.1.0.0", current, url))
            {
                agent.Type("CheckForUpdatesClicked:");
                agent.WaitForOutput(alert);
            }
        }

        [Fact]
        public async Task An_update_url_with_a_bad_signature_is_refused_and_forgotten()
        {
            using (var agent = StartWithUpdates("2.0.0.0", "2.0.0.0"))
            {
                using (var connection = await agent.ConnectAsync("/Agent"))
                {
                    var baseUrl = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_services.UpdateUrl));
                    // BaseUrl is the fixture URL as Base64 UTF-8, sent with a Signature that does
                    // not verify against it.
                    await connection.SendAsync("AutoUpdateUrl", System.Text.Json.JsonSerializer.Serialize(new { BaseUrl = baseUrl, Signature = System.Convert.ToBase64String(new byte[256]) }));
                    agent.WaitForOutput("Unable to verify auto update url with signature!");
                }

                agent.Quit();
                // Refusing the URL also blanks AutoUpdateUrl in the ini.
                Assert.Contains("AutoUpdateUrl = \n", File.ReadAllText(agent.IniPath).Replace("\r", ""));
                Assert.DoesNotContain("window \"AutoUpdateWindow\"", agent.Output);
            }
        }

        // The check /Agent runs for a verified update URL (only the maker's key can sign one).
        [Fact]
        public void The_minimum_check_finds_an_agent_older_than_the_update_servers_minimum()
        {
            File.WriteAllText(Path.Combine(_services.UpdateFolder, "Version.txt"), "[Version]\nMinimum = 2.0.0.0\nCurrent = 2.0.0.0\n");
            // The check runs inside the test's own process, so the broker is given a logger before
            // the call.
            Agent.Common.MessageBroker.Logger = new BitFactory.Logging.CompositeLogger();
            Assert.True(Agent.Common.AutoUpdate.PerformMinimumAutoUpdateCheck(_services.UpdateUrl));
        }
    }
}
