/*
 * Forwards hardware button presses from an intraoral camera as agent messages instead of running
 * an acquisition task. BeginAcquisition opens a button device for the requested name. Its two
 * button events become "ButtonOne"/"ButtonTwo" messages, or "ButtonThree"/"ButtonFour" when the
 * per-device alternate setting is on. The device is closed again on a "CancelAcquisition" message,
 * when the connection closes, or before another one is opened.
 */
using System;
using Acquisition_Agent.CameraButtons;
using Agent.Common;
using Agent.Common.Models;
using AppKit;
using WebSocketSharp;

namespace Acquisition_Agent.Behaviors
{
    public class IntraoralCameraBehavior : AcquisitionBehavior
    {
        private ICameraButton _cameraButton;
        private bool _useAlternateButtons;

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            CloseButtonInterface();
        }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "CancelAcquisition":
                    CloseButtonInterface();
                    break;
            }

            base.OnMessage(agentMessage);
        }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            OpenButtonInterface(parameters);
        }

        private void OpenButtonInterface(AcquisitionParameters parameters)
        {
            // Closing first keeps a repeated BeginAcquisition from leaving the previous device
            // open with its handlers still attached.
            CloseButtonInterface();

            MainClass.Logger.LogInfo($"Opening button interface for {parameters.Name}.");
            switch (parameters.Name)
            {
                case "GalneZoHD1":
                    _cameraButton = new CameraButtons.GalneZo();
                    break;
            }

            // Only "GalneZoHD1" maps to a button device; for any other name nothing is opened and
            // no button messages are sent.
            if (_cameraButton == null)
            {
                return;
            }

            // Read per device name from the INI settings, defaulting to false when absent.
            _useAlternateButtons = SettingsUtility.ReadAlternateSetting(AgentSettings.IniData, parameters.Name, false);
            _cameraButton.ButtonOne += ButtonOne;
            _cameraButton.ButtonTwo += ButtonTwo;
            _cameraButton.Initialize(string.Empty);
        }

        private void CloseButtonInterface()
        {
            if (_cameraButton == null)
            {
                return;
            }

            MainClass.Logger.LogInfo("Closing button interface.");
            _cameraButton.Close();
            _cameraButton = null;
        }

        private void ButtonOne(object sender, EventArgs e)
        {
            SendAgentMessage(_useAlternateButtons ? "ButtonThree" : "ButtonOne");
        }

        private void ButtonTwo(object sender, EventArgs e)
        {
            SendAgentMessage(_useAlternateButtons ? "ButtonFour" : "ButtonTwo");
        }
    }
}
