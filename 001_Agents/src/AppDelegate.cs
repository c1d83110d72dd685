/*
 * Runs the agent's local services for the life of the app. At launch it reads settings from an INI
 * file into a shared IniData, copies some of them into static fields on the shared acquisition
 * behavior, and starts a TLS WebSocket server on the loopback address with one behavior per path.
 * At termination it stops the server, writes the settings back, shuts down any offline helper
 * processes it launched, and releases the native sensor library. The offline mode action starts a
 * helper server process and waits for its output to report startup before it opens a browser
 * window. It keeps following that browser through a reopened window and stops the server once no
 * window titled Imaging Offline remains.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using BitFactory.Logging;
using AppKit;
using AVFoundation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Acquisition_Agent.Behaviors;
using Agent.Common;
using Agent.Common.Behaviors;
using WebSocketSharp.Server;
using WebSocketSharp;
using IniParser.Model;
using IniParser;
using System.Text;

namespace Acquisition_Agent
{
    /// <summary>
    /// Typed view over the INI settings. Each property carries a SettingSection and SettingDefault
    /// attribute and passes its own name to SettingsUtility, which reads from or writes to the
    /// shared IniData. LoadIni has to run before any property is read.
    /// </summary>
    public static class AgentSettings
    {
        /// <summary>
        /// The file lives in the per-user data folder, for example
        /// $HOME/Library/AcquisitionAgent/Acquisition Agent.ini.
        /// </summary>
        public static readonly string GlobalSettingsPath = Path.Combine(MainClass.AppDataPath, "Acquisition Agent.ini");

        /// <summary>
        /// Setters change only this in-memory object, and nothing reaches disk until SaveIni runs.
        /// </summary>
        public static IniData IniData;

        #region Debug
        
        [SettingSection("Debug"), SettingDefault("25")]
        public static int OversizeImageLimit
        {
            // The unboxing cast throws InvalidCastException unless the value read back is a boxed
            // int, so a property's declared type and the converted value must match exactly; every
            // property below follows this pattern.
            get => (int)ReadPropertyValue(nameof(OversizeImageLimit));
            set => WritePropertyValue(nameof(OversizeImageLimit), value);
        }

        [SettingSection("Debug"), SettingDefault("100")]
        public static int OversizeModelLimit
        {
            get => (int)ReadPropertyValue(nameof(OversizeModelLimit));
            set => WritePropertyValue(nameof(OversizeModelLimit), value);
        }

        [SettingSection("Debug"), SettingDefault("1000")]
        public static int OversizeVolumeLimit
        {
            get => (int)ReadPropertyValue(nameof(OversizeVolumeLimit));
            set => WritePropertyValue(nameof(OversizeVolumeLimit), value);
        }

        [SettingSection("Debug"), SettingDefault("False")]
        public static bool UseInternalPatientId
        {
            get => (bool)ReadPropertyValue(nameof(UseInternalPatientId));
            set => WritePropertyValue(nameof(UseInternalPatientId), value);
        }

        #endregion

        #region Jpeg Compression

        [SettingSection("Jpeg Compression"), SettingDefault("96")]
        public static int GrayscaleJpegQuality
        {
            get => (int)ReadPropertyValue(nameof(GrayscaleJpegQuality));
            set => WritePropertyValue(nameof(GrayscaleJpegQuality), value);
        }

        #endregion

        #region Auto Update

        [SettingSection("Auto Update"), SettingDefault("")]
        public static string AutoUpdateUrl
        {
            get => (string)ReadPropertyValue(nameof(AutoUpdateUrl));
            set => WritePropertyValue(nameof(AutoUpdateUrl), value);
        }

        #endregion

        #region Simulation
        [SettingSection("Simulation"), SettingDefault("False")]
        public static bool EnableSimulationDevices
        {
            get => (bool)ReadPropertyValue(nameof(EnableSimulationDevices));
            set => WritePropertyValue(nameof(EnableSimulationDevices), value);
        }
        #endregion

        #region File Import

        [SettingSection("File Import"), SettingDefault("")]
        public static string InitialDirectory
        {
            get => (string)ReadPropertyValue(nameof(InitialDirectory));
            set => WritePropertyValue(nameof(InitialDirectory), value);
        }

        #endregion

        #region Digital Sensor

        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool PlanmecaUseBinnedCapture
        {
            get => (bool)ReadPropertyValue(nameof(PlanmecaUseBinnedCapture));
            set => WritePropertyValue(nameof(PlanmecaUseBinnedCapture), value);
        }
        
        [SettingSection("Digital Sensor"), SettingDefault("/Users/Shared/Acquisition Agent/Correction Files")]
        public static string DexisCorrectionFilePath
        {
            get => (string)ReadPropertyValue(nameof(DexisCorrectionFilePath));
            set => WritePropertyValue(nameof(DexisCorrectionFilePath), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("True")]
        public static bool DexisUseBinnedCapture
        {
            get => (bool)ReadPropertyValue(nameof(DexisUseBinnedCapture));
            set => WritePropertyValue(nameof(DexisUseBinnedCapture), value);
        }

        /// <summary>
        /// This one is read as uint, unlike the int e2v integration times further down, so its cast
        /// must stay uint.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static uint DexisIntegrationTime
        {
            get => (uint)ReadPropertyValue(nameof(DexisIntegrationTime));
            set => WritePropertyValue(nameof(DexisIntegrationTime), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool DexisForcePlatinumFallback
        {
            get => (bool)ReadPropertyValue(nameof(DexisForcePlatinumFallback));
            set => WritePropertyValue(nameof(DexisForcePlatinumFallback), value);
        }
        #endregion

        #region Software Bridge

        [SettingSection("Software Bridge"), SettingDefault("https://app.shadewave.com")]
        public static string ShadewaveURL
        {
            get => (string)ReadPropertyValue(nameof(ShadewaveURL));
            set => WritePropertyValue(nameof(ShadewaveURL), value);
        }

        #endregion
        
        #region e2v Sensor

        /// <summary>
        /// Although this is a separate region, these keys are stored in the Digital Sensor INI
        /// section together with the other sensor settings.
        /// </summary>
        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vDoNotUseCalibration
        {
            get => (bool)ReadPropertyValue(nameof(e2vDoNotUseCalibration));
            set => WritePropertyValue(nameof(e2vDoNotUseCalibration), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeOneSensorBinning
        {
            get => (bool)ReadPropertyValue(nameof(e2vSizeOneSensorBinning));
            set => WritePropertyValue(nameof(e2vSizeOneSensorBinning), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeTwoSensorBinning
        {
            get => (bool)ReadPropertyValue(nameof(e2vSizeTwoSensorBinning));
            set => WritePropertyValue(nameof(e2vSizeTwoSensorBinning), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static int e2vSizeOneSensorGain
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeOneSensorGain));
            set => WritePropertyValue(nameof(e2vSizeOneSensorGain), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("3")]
        public static int e2vSizeTwoSensorGain
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeTwoSensorGain));
            set => WritePropertyValue(nameof(e2vSizeTwoSensorGain), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static int e2vSizeOneSensorIntegrationTime
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeOneSensorIntegrationTime));
            set => WritePropertyValue(nameof(e2vSizeOneSensorIntegrationTime), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("700")]
        public static int e2vSizeTwoSensorIntegrationTime
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeTwoSensorIntegrationTime));
            set => WritePropertyValue(nameof(e2vSizeTwoSensorIntegrationTime), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("250")]
        public static int e2vSizeOneTriggeringLevel
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeOneTriggeringLevel));
            set => WritePropertyValue(nameof(e2vSizeOneTriggeringLevel), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("250")]
        public static int e2vSizeTwoTriggeringLevel
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeTwoTriggeringLevel));
            set => WritePropertyValue(nameof(e2vSizeTwoTriggeringLevel), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("/Users/Shared/Acquisition Agent/Correction Files")]
        public static string e2vCorrectionPath
        {
            get => (string)ReadPropertyValue(nameof(e2vCorrectionPath));
            set => WritePropertyValue(nameof(e2vCorrectionPath), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("80")]
        public static int e2vSizeOneSensorGamma
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeOneSensorGamma));
            set => WritePropertyValue(nameof(e2vSizeOneSensorGamma), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("80")]
        public static int e2vSizeTwoSensorGamma
        {
            get => (int)ReadPropertyValue(nameof(e2vSizeTwoSensorGamma));
            set => WritePropertyValue(nameof(e2vSizeTwoSensorGamma), value);
        }

        [SettingSection("Digital Sensor"), SettingDefault("False")]
        public static bool e2vSizeTwoRotate180
        {
            get => (bool)ReadPropertyValue(nameof(e2vSizeTwoRotate180));
            set => WritePropertyValue(nameof(e2vSizeTwoRotate180), value);
        }

        #endregion

        #region Intraoral Camera

        [SettingSection("Intraoral Camera"), SettingDefault("")]
        public static string GalneZoPort
        {
            get => (string)ReadPropertyValue(nameof(GalneZoPort));
            set => WritePropertyValue(nameof(GalneZoPort), value);
        }

        #endregion
        
        /// <summary>
        /// Replaces IniData as a whole. An existing file is parsed with the platform default
        /// encoding; otherwise the code starts from an empty IniData with no stored values.
        /// </summary>
        public static void LoadIni()
        {
            var parser = new FileIniDataParser();

            if (File.Exists(GlobalSettingsPath))
                IniData = parser.ReadFile(GlobalSettingsPath, Encoding.Default);
            else
                IniData = new IniData();
        }

        /// <summary>
        /// Overwrites the file with the full in-memory IniData, using the same default encoding as
        /// LoadIni. WillTerminate calls this, so values set through the properties are written when
        /// the app exits.
        /// </summary>
        public static void SaveIni()
        {
            var parser = new FileIniDataParser();
            parser.WriteFile(GlobalSettingsPath, IniData, Encoding.Default);
        }
        
        /// <summary>
        /// Passes the property name and this class's type to the shared helper; the getters unbox
        /// its result.
        /// </summary>
        static object ReadPropertyValue(string propertyName)
        {
            return SettingsUtility.ReadPropertyValue(IniData, propertyName, typeof(AgentSettings));
        }

        static void WritePropertyValue(string propertyName, object value)
        {
            SettingsUtility.WritePropertyValue(IniData, propertyName, typeof(AgentSettings), value);
        }
    }

    /// <summary>
    /// Application delegate registered with the Objective-C runtime under the name AppDelegate. It
    /// owns the WebSocket server and the offline helper processes.
    /// </summary>
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Token returned by BeginActivity, kept so that WillTerminate can end the same activity.
        /// </summary>
        static NSObject myActivity;
        
        /// <summary>
        /// Set in the constructor, giving static code access to the delegate instance.
        /// </summary>
        public static AppDelegate MainDelegate { get; private set; }
        
        /// <summary>
        /// Native window-list query, used to find the offline browser window by its title after the
        /// launched browser process exits.
        /// </summary>
        [DllImport("/System/Library/Frameworks/QuartzCore.framework/QuartzCore", EntryPoint = "CGWindowListCopyWindowInfo")]
        private static extern IntPtr CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

        PreferencesWindowController preferencesWindowController;

        WebSocketServer _webSocketServer;

        /// <summary>
        /// Helper server process; null until offline mode starts it and again after
        /// StopOfflineServer.
        /// </summary>
        Process _offlineServerProcess;
        /// <summary>
        /// Browser process showing the offline page. When the launched process exits, this field is
        /// replaced by the process that owns the reopened window.
        /// </summary>
        Process _offlineChromeProcess;

        /// <summary>
        /// Milliseconds, used both for waiting on process exit and for the pause before the window
        /// scan.
        /// </summary>
        const int ExitWaitTime = 2000; // 2 seconds

        public AppDelegate()
        {
            MainDelegate = this;
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Disables idle system sleep and sudden termination until WillTerminate ends the
            // activity.
            myActivity = NSProcessInfo.ProcessInfo.BeginActivity(NSActivityOptions.IdleSystemSleepDisabled | NSActivityOptions.SuddenTerminationDisabled, "Acquisition Agent");
            // Enables TLS 1.0 through 1.2 for outgoing connections made through
            // ServicePointManager-based APIs.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

            // Settings must be loaded first, because the assignments below read them.
            AgentSettings.LoadIni();

            MessageBroker.Logger = MainClass.Logger;
            // These values are copied once, at launch, so a later change made through an
            // AgentSettings setter does not reach AcquisitionBehavior by itself.
            Agent.Common.Behaviors.AcquisitionBehavior.OversizeImageLimit = AgentSettings.OversizeImageLimit;
            Agent.Common.Behaviors.AcquisitionBehavior.OversizeModelLimit = AgentSettings.OversizeModelLimit;
            Agent.Common.Behaviors.AcquisitionBehavior.OversizeVolumeLimit = AgentSettings.OversizeVolumeLimit;
            // Hands over the same IniData reference, so both classes see the same setting edits as
            // long as LoadIni is not called again.
            Agent.Common.Behaviors.AcquisitionBehavior.IniData = AgentSettings.IniData;
            Agent.Common.Behaviors.AcquisitionBehavior.DCMTKPath = Path.Combine(NSBundle.MainBundle.ResourcePath, "DCMTK");
            Agent.Common.Behaviors.AcquisitionBehavior.UseInternalPatientId = AgentSettings.UseInternalPatientId;
            // Connects this platform's SanitizeImage method to the shared behavior's handler.
            Agent.Common.Behaviors.AcquisitionBehavior.SanitizeImageHandler = Acquisition_Agent.Behaviors.AcquisitionBehavior.SanitizeImage;

            // Both run before the server starts, so no client can connect while the cache path is
            // being set or the Share folder is being emptied.
            UpdateCachePath();
            CleanupShareFolder();

            SimulationImage.InitializeSimulationImages(Path.Combine(NSBundle.MainBundle.ResourcePath, "SimulationImages"));

            // Secure WebSocket server bound only to the loopback address on port 8844; the third
            // argument turns on TLS, using the certificate bundled in the app resources.
            _webSocketServer = new WebSocketServer(IPAddress.Parse("127.0.0.1"), 8844, true)
            {
                SslConfiguration =
                {
                    ServerCertificate = new X509Certificate2(Path.Combine(NSBundle.MainBundle.ResourcePath, "AcquisitionAgent.pfx"), "CERTIFICATE_PASSWORD"),
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls
                }
            };
            // Each path gets its own behavior type. The initializer runs for each new session
            // instance; it sets BehaviorName and, for some services, a folder path.
            _webSocketServer.AddWebSocketService<AgentBehavior>("/Agent", be => be.BehaviorName = nameof(AgentBehavior));
            _webSocketServer.AddWebSocketService<CacheBehavior>("/Cache", be => be.BehaviorName = nameof(CacheBehavior));
            _webSocketServer.AddWebSocketService<DigitalPanCephBehavior>("/DigitalPanCeph", be => be.BehaviorName = nameof(DigitalPanCephBehavior));
            _webSocketServer.AddWebSocketService<FileImportBehavior>("/FileImport", be => be.BehaviorName = nameof(FileImportBehavior));
            _webSocketServer.AddWebSocketService<ImageRecoveryBehavior>("/ImageRecovery", be =>
            {
                be.BehaviorName = nameof(ImageRecoveryBehavior);
                // Recovery and Share are folders under the per-user data folder. Sync uses the
                // same Recovery folder but a fixed shared path for its data.
                be.RecoveryPath = Path.Combine(MainClass.AppDataPath, "Recovery");
            });
            _webSocketServer.AddWebSocketService<IntraoralCameraBehavior>("/IntraoralCamera", be => be.BehaviorName = nameof(IntraoralCameraBehavior));
            _webSocketServer.AddWebSocketService<IntraoralSensorBehavior>("/IntraoralSensor", be => be.BehaviorName = nameof(IntraoralSensorBehavior));
            _webSocketServer.AddWebSocketService<LegacyIntraoralCameraBehavior>("/LegacyIntraoralCamera", be => be.BehaviorName = nameof(LegacyIntraoralCameraBehavior));
            _webSocketServer.AddWebSocketService<MultiFileImportBehavior>("/MultiFileImport", be => be.BehaviorName = nameof(MultiFileImportBehavior));
            _webSocketServer.AddWebSocketService<PhosphorPlateBehavior>("/PhosphorPlate", be => be.BehaviorName = nameof(PhosphorPlateBehavior));
            _webSocketServer.AddWebSocketService<PhosphorPlateSimulationBehavior>("/PhosphorPlateSimulation", be => be.BehaviorName = nameof(PhosphorPlateSimulationBehavior));
            _webSocketServer.AddWebSocketService<ShareBehavior>("/Share", be =>
            {
                be.BehaviorName = nameof(ShareBehavior);
                be.SharePath = Path.Combine(MainClass.AppDataPath, "Share");
            });
            _webSocketServer.AddWebSocketService<SimulationBehavior>("/Simulation", be => be.BehaviorName = nameof(SimulationBehavior));
            _webSocketServer.AddWebSocketService<SoftwareBridgeBehavior>("/SoftwareBridge", be => be.BehaviorName = nameof(SoftwareBridgeBehavior));
            _webSocketServer.AddWebSocketService<SyncBehavior>("/Sync", be =>
            {
                // This name is a literal, unlike the nameof values used for the other services.
                be.BehaviorName = "Sync";
                be.SyncPath = "/Users/Shared/Acquisition Agent/Offline/App_Data";
                be.RecoveryPath = Path.Combine(MainClass.AppDataPath, "Recovery");
            });
            _webSocketServer.AddWebSocketService<UtilityBehavior>("/Utility", be => be.BehaviorName = nameof(UtilityBehavior));
            // Services have to be added before Start.
            _webSocketServer.Start();
        }

        /// <summary>
        /// Stops accepting connections before saving settings. The browser is closed before the
        /// server it loads from is stopped.
        /// </summary>
        public override void WillTerminate(NSNotification notification)
        {
            _webSocketServer.Stop();
            AgentSettings.SaveIni();

            StopOfflineChrome();
            StopOfflineServer();

            NSProcessInfo.ProcessInfo.EndActivity(myActivity);

            // The flag is cleared after the library is terminated, so the terminate call is not
            // repeated.
            if (Wrappers.e2v.e2vWrapper.IsInitialized)
            {
                Wrappers.e2v.e2vWrapper.NativeMethods.XRay_TerminateLib();
                Wrappers.e2v.e2vWrapper.IsInitialized = false;
            }

            MainClass.Logger.LogInfo("Application exit.");
        }

        [Action("preferencesDialog:")]
        public void preferencesDialog(NSObject sender)
        {
            // The controller is created lazily and reused, so there is at most one preferences
            // window; a window that is already visible is left where it is.
            if (preferencesWindowController is null)
                preferencesWindowController = new PreferencesWindowController();

            if (!preferencesWindowController.Window.IsVisible)
                preferencesWindowController.Window.MakeKeyAndOrderFront(this);
        }

        /// <summary>
        /// A server that has exited is disposed so that it gets started again. Any tracked browser
        /// is closed first. A newly started server opens the browser once it logs startup; a server
        /// that is still running gets a new browser window straight away.
        /// </summary>
        [Action("offlineMode:")]
        public void offlineMode(NSObject sender)
        {
            if (_offlineServerProcess is object && _offlineServerProcess.HasExited)
            {
                _offlineServerProcess.Dispose();
                _offlineServerProcess = null;
            }

            StopOfflineChrome();

            if (_offlineServerProcess is null)
            {
                _offlineServerProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        CreateNoWindow = true,
                        FileName = "/Users/Shared/Acquisition Agent/Offline/Offline",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        WorkingDirectory = "/Users/Shared/Acquisition Agent/Offline"
                    }
                };
                // The browser is started from this handler, after the server prints its startup
                // line, not directly here.
                _offlineServerProcess.OutputDataReceived += _offlineServerProcess_OutputDataReceived;

                _offlineServerProcess.Start();
                // Starts asynchronous line reading, which OutputDataReceived needs in order to
                // fire.
                _offlineServerProcess.BeginOutputReadLine();
            }
            else
            {
                StartOfflineChrome();
            }
        }

        /// <summary>
        /// Called once for each line of output; a null Data means the stream has ended. On the
        /// startup line it stops reading further output and opens the browser.
        /// </summary>
        void _offlineServerProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data is null || !e.Data.Contains("Application started."))
                return;

            _offlineServerProcess.CancelOutputRead();
            StartOfflineChrome();
        }

        /// <summary>
        /// Runs when the tracked browser process exits. After a pause it scans the window list for
        /// a title containing Imaging Offline and adopts that window's owning process, subscribing
        /// again so the same check repeats when that process exits.
        /// </summary>
        void _offlineChromeProcess_Exited(object sender, EventArgs e)
        {
            _offlineChromeProcess.Dispose();
            _offlineChromeProcess = null;

            // Blocks the thread that raised the event for ExitWaitTime before the window list is
            // read.
            System.Threading.Thread.Sleep(ExitWaitTime);

            // Chrome closes and reopens its window for some reason. Find second window.

            var windowInfoPtr = CGWindowListCopyWindowInfo(option: 0, relativeToWindow: 0);

            // Wraps the returned native array as an NSArray of per-window dictionaries.
            var results = Runtime.GetNSObject<NSArray>(windowInfoPtr);

            var chromeName = new NSString("Imaging Offline");

            for (nuint i = 0; i < results.Count; i++)
            {
                var wind = Runtime.GetNSObject(results.ValueAt(i));
                // Windows with no readable name give null and are skipped.
                var title = (NSString)wind.ValueForKey(new NSString("kCGWindowName"));

                if (title is null || !title.Contains(chromeName))
                    continue;

                var pid = (NSNumber)wind.ValueForKey(new NSString("kCGWindowOwnerPID"));
                // Only the first matching window is used; GetProcessById throws if its owner has
                // already exited.
                _offlineChromeProcess = Process.GetProcessById(pid.Int32Value);
                break;
            }

            // If second window not found then chrome was closed from the UI, so stop the server.

            if (_offlineChromeProcess is null)
            {
                StopOfflineServer();
                return;
            }

            _offlineChromeProcess.EnableRaisingEvents = true;
            _offlineChromeProcess.Exited += _offlineChromeProcess_Exited;
        }

        /// <summary>
        /// Sends SIGINT (kill -2) so the server can shut down in an orderly way and waits up to
        /// ExitWaitTime; if it is still running it is force-killed. Either way the field is
        /// cleared, so offlineMode will start a fresh process.
        /// </summary>
        void StopOfflineServer()
        {
            if (_offlineServerProcess is null)
                return;

            if (!_offlineServerProcess.HasExited)
            {
                Process.Start("kill", $"-2 {_offlineServerProcess.Id}");
                _offlineServerProcess.WaitForExit(ExitWaitTime);
            }

            if (!_offlineServerProcess.HasExited)
            {
                _offlineServerProcess.Kill();
            }

            _offlineServerProcess.Dispose();
            _offlineServerProcess = null;
        }

        void StartOfflineChrome()
        {
            // Checks camera permission before opening the browser. An undecided status prompts the
            // user, and the browser opens from the callback. Restricted, Denied and Authorized
            // open it at once; any other status opens nothing.
            var status = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Video);

            if (status == AVAuthorizationStatus.NotDetermined)
            {
                AVCaptureDevice.RequestAccessForMediaType(AVAuthorizationMediaType.Video, CameraAccessGranted);
            }
            else if (status == AVAuthorizationStatus.Restricted
                || status == AVAuthorizationStatus.Denied
                || status == AVAuthorizationStatus.Authorized)
            {
                StartChromeProcess();
            }
        }

        /// <summary>
        /// accessGranted is not checked, so the browser opens whatever the user answered.
        /// </summary>
        void CameraAccessGranted(bool accessGranted)
        {
            StartChromeProcess();
        }

        void StartChromeProcess()
        {
            // Returns while a browser process is still tracked, so repeated calls don't open extra
            // windows.
            if (_offlineChromeProcess is object)
                return;

            // Opens the local offline page in a new window. EnableRaisingEvents is needed for
            // Exited to fire.
            _offlineChromeProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    Arguments = "https://localhost:8855  --new-window",
                    FileName = "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome"
                },
                EnableRaisingEvents = true
            };
            _offlineChromeProcess.Exited += _offlineChromeProcess_Exited;

            _offlineChromeProcess.Start();
        }

        void StopOfflineChrome()
        {
            if (_offlineChromeProcess is null)
                return;

            // Unsubscribes first, so closing the browser here does not run the exit handler's
            // window scan and server shutdown.
            _offlineChromeProcess.Exited -= _offlineChromeProcess_Exited;

            if (!_offlineChromeProcess.HasExited)
            {
                // Asks the process to close its main window and waits up to ExitWaitTime.
                _offlineChromeProcess.CloseMainWindow();
                _offlineChromeProcess.WaitForExit(ExitWaitTime);
            }

            if (!_offlineChromeProcess.HasExited)
            {
                // The force-kill happens only if some process named chrome still has a main window
                // titled Imaging Offline.
                var offlineWindowProcess = Process.GetProcessesByName("chrome").FirstOrDefault(p => p.MainWindowTitle.Contains("Imaging Offline"));
                if (offlineWindowProcess is object)
                    _offlineChromeProcess.Kill();
            }

            _offlineChromeProcess.Dispose();
            _offlineChromeProcess = null;
        }
        
        void UpdateCachePath()
        {
            // The cache is marked temporary and placed under the per-user data folder.
            CacheBehavior.IsTemporaryCache = true;
            CacheBehavior.CachePath = Path.Combine(MainClass.AppDataPath, "Cache");
        }

        /// <summary>
        /// Deletes the top-level .dcm files and every subfolder in the Share folder; other
        /// top-level files are kept. A missing folder is only logged. Any I/O failure is logged,
        /// ends the cleanup, and does not stop the launch.
        /// </summary>
        void CleanupShareFolder()
        {
            try
            {
                var path = Path.Combine(MainClass.AppDataPath, "Share");

                if (!Directory.Exists(path))
                {
                    MainClass.Logger.LogWarning($"Share path does not exist at: {path}");
                    return;
                }

                foreach (var f in Directory.GetFiles(path, "*.dcm", SearchOption.TopDirectoryOnly))
                {
                    File.Delete(f);
                }

                foreach (var d in Directory.GetDirectories(path))
                {
                    Directory.Delete(d, recursive: true);
                }
            }
            catch (Exception oops)
            {
                MainClass.Logger.LogError($"Error cleaning share folder. Message: {oops.Message}");
                MainClass.Logger.LogError(oops);
            }
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
