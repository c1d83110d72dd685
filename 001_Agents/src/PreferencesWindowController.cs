/*
 * Backs the preferences window: on load it fills the controls from AgentSettings and the agent's
 * device list, and each action writes its changed value straight back to settings. Two
 * dictionaries map pop-up item indexes to the port name or device behind each item, so the
 * selection handlers can recover the value from IndexOfSelectedItem. The JPEG checkbox shows the
 * setting for the device chosen in the device pop-up and is refreshed on load and on every
 * selection. Update checks also start here and reuse one AutoUpdateWindowController to show the
 * download window.
 */
using Acquisition_Agent.Behaviors;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using AppKit;
using Foundation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;

namespace Acquisition_Agent
{
    [Register("PreferencesWindowController")]
    public class PreferencesWindowController : NSWindowController
    {
        /// <summary>
        /// Maps a pop-up index to a serial port name, with index 0, Auto-Detect, mapped to the
        /// empty string; each entry is added right after its AddItem so the keys match item
        /// positions.
        /// </summary>
        private readonly Dictionary<int, string> _portDictionary = new Dictionary<int, string>();

        /// <summary>
        /// Maps a pop-up index to the device shown at that position in DevicePopUpButton.
        /// </summary>
        private readonly Dictionary<int, AgentDevice> _deviceDictionary = new Dictionary<int, AgentDevice>();

        public PreferencesWindowController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public PreferencesWindowController(NSCoder coder) : base(coder)
        {
        }

        public PreferencesWindowController() : base("PreferencesWindow")
        {
        }

        /// <summary>
        /// Created the first time an update is found and kept, so later checks reuse the same
        /// window.
        /// </summary>
        private AutoUpdateWindowController autoUpdateWindowController;

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            VersionTextField.StringValue = AutoUpdate.CoreVersion;
            PlanmecaBinnedButton.State = AgentSettings.PlanmecaUseBinnedCapture ? NSCellStateValue.On : NSCellStateValue.Off;
            DexisBinnedButton.State = AgentSettings.DexisUseBinnedCapture ? NSCellStateValue.On : NSCellStateValue.Off;

            // Populate camera button ports
            Hd1PortPopUpButton.AddItem("Auto-Detect");
            // The empty string is what GalneZo treats as auto-detect, so choosing this item clears
            // any fixed port.
            _portDictionary.Add(Hd1PortPopUpButton.ItemCount - 1, string.Empty);
            if (string.IsNullOrEmpty(AgentSettings.GalneZoPort))
            {
                Hd1PortPopUpButton.SelectItem(0);
            }

            var serialPorts = SerialPort.GetPortNames();

            // Uses the same usbmodem filter as GalneZo's auto-detect; a saved port that is not
            // connected right now gets no item.
            foreach (var serialPort in serialPorts.Where(s => s.Contains("/dev/tty.usbmodem")))
            {
                Hd1PortPopUpButton.AddItem(serialPort);
                _portDictionary.Add(Hd1PortPopUpButton.ItemCount - 1, serialPort);
                if (AgentSettings.GalneZoPort == serialPort)
                {
                    Hd1PortPopUpButton.SelectItem(serialPort);
                }
            }

            // External Imaging New JPEG setting

            var devices = AgentBehavior.Devices.Where(d => d.Categories.Contains("DigitalSensor") ||
                                                                   d.Categories.Contains("Panoramic") ||
                                                                   d.Categories.Contains("Cephalometric") ||
                                                                   d.Categories.Contains("PhosphorPlate"));
            // Only devices in the four listed categories are offered; the displayed name comes
            // from DeviceNameMap when it has an entry, while the dictionary keeps the device
            // itself so settings are keyed by device.Name.
            foreach (var device in devices)
            {
                // Add to the pop up button and the dictionary using the index of the pop up button item added
                DevicePopUpButton.AddItem(AgentBehaviorBase.DeviceNameMap.ContainsKey(device.Name)
                                              ? AgentBehaviorBase.DeviceNameMap[device.Name]
                                              : device.Name);
                _deviceDictionary.Add(DevicePopUpButton.ItemCount - 1, device);
            }
            // Syncs the JPEG checkbox with whichever device the pop-up selects after it is filled.
            DevicePopUpButtonSelected(DevicePopUpButton);
        }

        public new PreferencesWindow Window => (PreferencesWindow)base.Window;

        private void ShowAlert(string title, string message)
        {
            var alert = new NSAlert() { MessageText = title, InformativeText = message };
            alert.RunModal();
        }

        #region Designer Outlets

        [Outlet]
        private NSButton PlanmecaBinnedButton { get; set; }

        [Outlet]
        private NSButton DexisBinnedButton { get; set; }

        [Outlet]
        private NSPopUpButton Hd1PortPopUpButton { get; set; }

        [Outlet]
        private NSPopUpButton DevicePopUpButton { get; set; }
        
        [Outlet]
        private NSButton JpegButton { get; set; }

        [Outlet]
        private NSTextField VersionTextField { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (PlanmecaBinnedButton != null)
            {
                PlanmecaBinnedButton.Dispose();
                PlanmecaBinnedButton = null;
            }

            if (DexisBinnedButton != null)
            {
                DexisBinnedButton.Dispose();
                DexisBinnedButton = null;
            }

            if (Hd1PortPopUpButton != null)
            {
                Hd1PortPopUpButton.Dispose();
                Hd1PortPopUpButton = null;
            }

            if (DevicePopUpButton != null)
            {
                DevicePopUpButton.Dispose();
                DevicePopUpButton = null;
            }

            if (JpegButton != null)
            {
                JpegButton.Dispose();
                JpegButton = null;
            }

            if (VersionTextField != null)
            {
                VersionTextField.Dispose();
                VersionTextField = null;
            }
        }

        #endregion

        #region Designer Actions

        [Action("PlanmecaBinnedButtonClicked:")]
        private void PlanmecaBinnedButtonClicked(NSObject sender)
        {
            // Checkbox state is saved immediately; there is no separate apply step.
            AgentSettings.PlanmecaUseBinnedCapture = PlanmecaBinnedButton.State == NSCellStateValue.On;
        }

        [Action("DexisBinnedButtonClicked:")]
        private void DexisBinnedButtonClicked(NSObject sender)
        {
            AgentSettings.DexisUseBinnedCapture = DexisBinnedButton.State == NSCellStateValue.On;
        }

        [Action("Hd1PortPopUpButtonSelected:")]
        private void Hd1PortPopUpButtonSelected(NSObject sender)
        {
            // The Auto-Detect item guarantees at least one entry, and every item added in
            // AwakeFromNib has a key.
            var selectedPort = _portDictionary[(int)Hd1PortPopUpButton.IndexOfSelectedItem];
            // GalneZo reads this setting when Initialize starts its loop, so a listener that is
            // already running keeps its old port.
            AgentSettings.GalneZoPort = selectedPort;
        }

        [Action("DevicePopUpButtonSelected:")]
        private void DevicePopUpButtonSelected(NSObject sender)
        {
            var device = _deviceDictionary[(int) DevicePopUpButton.IndexOfSelectedItem];
            // Reads the per-device flag from the shared INI data, keyed by the device's raw name
            // rather than its displayed name.
            var jpegSetting = SettingsUtility.ReadJpegSetting(AgentSettings.IniData, device.Name);
            JpegButton.State = jpegSetting ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        [Action("JpegButtonClicked:")]
        private void JpegButtonClicked(NSObject sender)
        {
            var device = _deviceDictionary[(int)DevicePopUpButton.IndexOfSelectedItem];
            var jpeg = JpegButton.State == NSCellStateValue.On;
            // Written for the device selected right now, so picking another device and then
            // clicking changes only that device's flag.
            SettingsUtility.WriteJpegSetting(AgentSettings.IniData, device.Name, jpeg);
        }

        [Action("ShowLogFilesClicked:")]
        private void ShowLogFilesClicked(NSObject sender)
        {
            Process.Start("open", new[] { MainClass.AppDataPath });
        }

        [Action("CheckForUpdatesClicked:")]
        private void CheckForUpdatesClicked(NSObject sender)
        {
            // With no AutoUpdateUrl there is nothing to check against, so the user is told why and
            // nothing else happens.
            if (string.IsNullOrEmpty(AgentSettings.AutoUpdateUrl))
            {
                ShowAlert("Error", "A check for updates cannot be performed because the Acquisition Agent has not been used on this computer yet. Please proceed to the imaging acquisition setup page once before checking for updates.");
                return;
            }

            var updateAvailable = false;
            try
            {
                // Runs synchronously on the calling UI thread; any exception is logged and shown
                // to the user instead of propagating.
                updateAvailable = AutoUpdate.PerformCurrentAutoUpdateCheck(AgentSettings.AutoUpdateUrl);
            }
            catch (Exception ex)
            {
                MainClass.Logger.LogError("An error occurred while checking for updates.");
                MainClass.Logger.LogError(ex);
                ShowAlert("Error", "An error occurred checking for acquisition agent updates. Please check your internet connection and try again or contact technical support.");
                return;
            }

            if (updateAvailable)
            {
                if (autoUpdateWindowController == null)
                {
                    autoUpdateWindowController = new AutoUpdateWindowController();
                }

                // Refreshed on every check so a reused controller downloads from the current URL.
                autoUpdateWindowController.BaseUrl = AgentSettings.AutoUpdateUrl;

                // Reading Window loads the nib on first use; a window that is already visible is
                // left where it is.
                if (!autoUpdateWindowController.Window.IsVisible)
                {
                    autoUpdateWindowController.Window.MakeKeyAndOrderFront(this);
                }
            }
            else
            {
                ShowAlert("Information", "There are no updates available for the acquisition agent.");
            }
        }

        #endregion
    }
}
