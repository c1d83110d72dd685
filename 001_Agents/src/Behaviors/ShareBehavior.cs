/*
 * Offers one share target for 3D volume data and opens a shared volume in an external macOS
 * application. SendDeviceList advertises the target, and ShareImage routes each request by the
 * advertised name. ShareBlueskyImage launches the application through /usr/bin/open, reports
 * ImageShared once the launch succeeds, then blocks until the application quits.
 */
using System;
using System.Diagnostics;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using Newtonsoft.Json;
using GalneZo.Common;
using BitFactory.Logging;

namespace Acquisition_Agent.Behaviors
{
    public class ShareBehavior : ShareBehaviorBase
    {
        #region protected methods
        protected override void SendDeviceList()
        {
            // The Name advertised here is the string ShareImage switches on, so the two must stay
            // identical.
            ShareDevice[] deviceList = new ShareDevice[] { new ShareDevice
                {
                    Name = "BlueSky Bio",
                    Endpoint = "/Share",
                    Categories = new string[] { AgentCategory.ThreeDeeVolume }
                } };
            SendAgentMessage(MessageBroker.ListDevices, deviceList);
        }

        protected override void ShareImage(ShareImage shareImage)
        {
            switch (shareImage.Name)
            {
                case "BlueSky Bio":
                    ShareBlueskyImage(shareImage);
                    break;
                default:
                    Error($"Unknown device name: {shareImage.Name} in {BehaviorName} ShareImage.");
                    break;
            }
        }

        private void ShareBlueskyImage(ShareImage shareImage)
        {
            Process process = null;

            try
            {
                // Only the first volume path is passed. Backslashes are doubled before quotes are
                // escaped, so the backslash added for a quote is not doubled again: C:\x becomes
                // C:\\x and a"b becomes a\"b.
                string volumePath = shareImage.VolumePaths[0]?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // -W makes open wait until the application quits, and --args forwards the quoted
                // path to it.
                process = Process.Start("/usr/bin/open", $@"-W ""/Applications/BlueSkyPlan4.app"" --args ""{volumePath}""");
                if (process == null) { throw new Exception("Blue Sky process could not be started."); }
                // ImageShared is sent before waiting, so the caller hears of the share at launch,
                // not at close.
                SendAgentMessage(MessageBroker.ImageShared);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while sharing the volume", ex);
            }
            finally
            {
                process?.Dispose();
            }
        }
        #endregion
    }
}
