/*
 * Routes the messages of the agent endpoint to four hooks that each derived agent implements; any
 * message other than the two handled names is ignored. For an update address, AutoUpdate first
 * checks and decodes it. An empty result clears the stored address. Otherwise the address is
 * stored before the minimum update check runs, and the dialog is shown only when that check
 * returns true.
 */
using System.Collections.Generic;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// The /Agent endpoint: "ListDevices" answers the devices this agent offers, and "AutoUpdateUrl" hands
    /// over the signed address of the update server.
    /// </summary>
    public abstract class AgentBehaviorBase : LoggedBehavior
    {
        /// <summary>
        /// Maps internal device keys to display names; lookups are case-sensitive, so "simulation"
        /// finds no entry.
        /// </summary>
        public static Dictionary<string, string> DeviceNameMap { get; } = new Dictionary<string, string>
        {
            { "FileImport", "File Import" },
            { "PhosphorPlateFileImport", "Phosphor Plate File Import" },
            { "DexisPlatinum", "DEXIS Platinum" },
            { "PlanmecaProSensor", "Planmeca ProSensor" },
            { "SoProSoPix", "Sopro SOPIX" },
            { "E2VIntraoral", "Teledyne e2v Sensor" },
            { "PlanmecaProMax", "Planmeca ProMax" },
            { "SoProPsPix", "Sopro PSPIX" },
            { "Simulation", "Simulation" },
            { "PhosphorPlateSimulation", "Phosphor Plate Simulation" },
            { "RomexisSoftware", "Planmeca Romexis" },
            { "DtxStudioSoftware", "DTX Studio" }
        };

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "ListDevices":
                    SendDeviceList();
                    break;
                case "AutoUpdateUrl":
                    // Data is deserialized into the base address and its signature, and both go to
                    // verification together.
                    var baseUrl = AutoUpdate.VerifyAndDecodeUrl(MessageBroker.Deserialize<AutoUpdateUrl>(agentMessage.Data));
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        ClearAutoUpdateUrl();
                        break;
                    }

                    StoreAutoUpdateUrl(baseUrl);
                    if (AutoUpdate.PerformMinimumAutoUpdateCheck(baseUrl))
                    {
                        ShowAutoUpdateDialog(baseUrl);
                    }

                    break;
            }
        }

        protected abstract void SendDeviceList();

        protected abstract void StoreAutoUpdateUrl(string baseUrl);

        protected abstract void ClearAutoUpdateUrl();

        protected abstract void ShowAutoUpdateDialog(string baseUrl);
    }
}
