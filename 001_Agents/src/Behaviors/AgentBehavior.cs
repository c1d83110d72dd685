/*
 * Supplies the agent's device catalog and its auto-update handling on top of AgentBehaviorBase.
 * Devices builds a new array on each read: a fixed list of file-import, acquisition and
 * software-bridge entries, with two simulation entries placed first when
 * AgentSettings.EnableSimulationDevices is set. SendDeviceList sends that catalog as a
 * "ListDevices" message. The auto-update overrides change AgentSettings.AutoUpdateUrl only when
 * its value differs, and they show a single reusable update window on the main thread.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using System.Linq;

namespace Acquisition_Agent.Behaviors
{
    public class AgentBehavior : AgentBehaviorBase
	{
		/// <summary>
		/// Created on the first ShowAutoUpdateDialog call and reused after that, so repeated
		/// prompts bring back the same window instead of opening another one.
		/// </summary>
		private AutoUpdateWindowController autoUpdateWindowController;

		/// <summary>
		/// Rebuilt on every read, so a change to EnableSimulationDevices shows on the next access
		/// and each caller gets its own array. Name is not a unique key: "FileImport" appears three
		/// times with different endpoints or categories, and many devices share an endpoint.
		/// </summary>
		public static AgentDevice[] Devices
		{
			get
			{
				var devices = new List<AgentDevice>()
				{
					new AgentDevice()
					{
						Name = "FileImport",
						Endpoint = "/FileImport",
						Categories = new string[] { "DigitalSensor", "Panoramic", "Cephalometric", "ThreeDeeModel", "ThreeDeeVolume" }
					},
					new AgentDevice()
					{
						Name = "PhosphorPlateFileImport",
						Endpoint = "/MultiFileImport",
						Categories = new string[] { "PhosphorPlate" }
					},
					// Acquisition:
					new AgentDevice()
					{
						Name = "DexisPlatinum",
						Endpoint = "/IntraoralSensor",
						Categories = new string[] { "DigitalSensor" }
					},
					new AgentDevice()
					{
						Name = "PlanmecaProSensor",
						Endpoint = "/IntraoralSensor",
						Categories = new string[] { "DigitalSensor" }
					},
					new AgentDevice()
					{
						Name = "SoProSoPix",
						Endpoint = "/IntraoralSensor",
						Categories = new string[] { "DigitalSensor" }
					},
					new AgentDevice()
					{
						Name = "E2VIntraoral",
						Endpoint = "/IntraoralSensor",
						Categories = new string[] { "DigitalSensor" }
					},
					new AgentDevice()
					{
						Name = "PlanmecaProMax",
						Endpoint = "/DigitalPanCeph",
						Categories = new string[] { "Panoramic", "Cephalometric" }
					},
					new AgentDevice()
					{
						Name = "SoProPsPix",
						Endpoint = "/PhosphorPlate",
						Categories = new string[] { "PhosphorPlate" }
					},
					new AgentDevice()
					{
						Name = "GalneZoHD1",
						Endpoint = "/IntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "GenericIntraoralCamera",
						Endpoint = "/IntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "SoProActeon",
						Endpoint = "/LegacyIntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "DigitalDocIris",
						Endpoint = "/LegacyIntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "DexisDexcam4",
						Endpoint = "/LegacyIntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "DexisCariVu",
						Endpoint = "/LegacyIntraoralCamera",
						Categories = new string[] { "IntraoralCamera" }
					},
					new AgentDevice()
					{
						Name = "FileImport",
						Endpoint = "/FileImport",
						Categories = new string[] { "DigitalCamera" }
					},
					new AgentDevice()
					{
						Name = "FileImport",
						Endpoint = "/MultiFileImport",
						Categories = new string[] { "DigitalCamera" }
					},
					new AgentDevice()
					{
						Name = "RomexisSoftware",
						Endpoint = "/SoftwareBridge",
						Categories = new string[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeModel", "ThreeDeeVolume" },
						ModelSnapshotOption = true,
						VolumeSnapshotOption = false
					},
					new AgentDevice()
					{
						Name = "DtxStudioSoftware",
						Endpoint = "/SoftwareBridge",
						Categories = new string[] { "DigitalSensor", "Panoramic", "Cephalometric", "IntraoralCamera", "ThreeDeeModel", "ThreeDeeVolume" },
						ModelSnapshotOption = false,
						VolumeSnapshotOption = false
					},
					new AgentDevice()
					{
						Name = "ShadewaveSoftware",
						Endpoint = "/SoftwareBridge",
						Categories = new string[] { "IntraoralCamera" }
					}
				};

				// append simulation device if enabled in config setting
				if(AgentSettings.EnableSimulationDevices)
				{
					// Inserting at index 0 and then at index 1 puts Simulation first and
					// PhosphorPlateSimulation second, ahead of the fixed entries. With the setting
					// on, the array holds 21 entries instead of 19.
					devices.Insert(0, new AgentDevice()
					{
						Name = "Simulation",
						Endpoint = "/Simulation",
						Categories = new string[] { "DigitalSensor", "Panoramic", "Cephalometric", "ThreeDeeModel", "ThreeDeeVolume" },
						ModelSnapshotOption = true,
						VolumeSnapshotOption = false
					});
					devices.Insert(1, new AgentDevice()
					{
						Name = "PhosphorPlateSimulation",
						Endpoint = "/PhosphorPlateSimulation",
						Categories = new string[] { "PhosphorPlate" }
					});
				}

				return devices.ToArray();
			}
		}

		protected override void SendDeviceList()
		{
			// The message payload is a List holding the same entries, in the same order, as one
			// read of Devices.
			var deviceList = new List<AgentDevice>();
			deviceList.AddRange(Devices);

			SendAgentMessage("ListDevices", deviceList);
		}

		protected override void StoreAutoUpdateUrl(string baseUrl)
		{
			// An equal URL returns early, so the setting is only written when the value actually
			// changes.
			if(AgentSettings.AutoUpdateUrl == baseUrl)
			{
				return;
			}
			AgentSettings.AutoUpdateUrl = baseUrl;
		}

		protected override void ClearAutoUpdateUrl()
		{
			// A null or empty value already counts as cleared, so the setting is only written when
			// a URL is stored.
			if(String.IsNullOrEmpty(AgentSettings.AutoUpdateUrl))
			{
				return;
			}
			AgentSettings.AutoUpdateUrl = String.Empty;
		}

		protected override void ShowAutoUpdateDialog(string baseUrl)
		{
			// AppKit windows must be created and shown on the main thread, so the lazy creation of
			// the controller also runs inside this dispatch.
			AppDelegate.MainDelegate.InvokeOnMainThread(() =>
			{
				if(autoUpdateWindowController == null)
				{
					autoUpdateWindowController = new AutoUpdateWindowController();
				}
				// The window takes its URL from the stored AgentSettings.AutoUpdateUrl, the value
				// that StoreAutoUpdateUrl keeps.
				autoUpdateWindowController.BaseUrl = AgentSettings.AutoUpdateUrl;

				// Activating the agent brings it in front of other apps so the dialog is not
				// hidden behind them. A window that is already visible is only given the refreshed
				// URL.
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

				if(!autoUpdateWindowController.Window.IsVisible)
				{
					autoUpdateWindowController.Window.MakeKeyAndOrderFront(AppDelegate.MainDelegate);
				}
			});
		}
	}
}
