/*
 * Captures one intraoral X-ray image from one of several sensor families and hands it to the agent
 * as an image plus thumbnail. The acquisition name picks a device routine, which the base class
 * runs through RunAcquisitionTask with a cancellation token. Most routines report progress as
 * agent messages in the order Initialized, Armed, Triggered, then ImageReady carrying device
 * attributes. The Planmeca and e2v routines call native libraries directly, poll in short sleeps
 * and release the device when a step throws or the token is cancelled while waiting for exposure.
 * The SoPix routine launches a bundled app and watches a folder, while the DTX Studio Bridge
 * routine uses an async client with callbacks and can fall back to the Fusion routine.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Agent.Common.Models;
using Acquisition_Agent.Models;
using Acquisition_Agent.Wrappers.DtxStudioBridge;
using Acquisition_Agent.Wrappers.e2v;
using Acquisition_Agent.Wrappers.Fusion;
using Acquisition_Agent.Wrappers.Planmeca;
using Foundation;
using ImageUtility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;


namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// Acquisition behavior for intraoral sensors; all device work happens inside the private
    /// Acquire* routines, each matching the (parameters, token) shape that RunAcquisitionTask
    /// accepts.
    /// </summary>
    public class IntraoralSensorBehavior : AcquisitionBehavior
    {

        /// <summary>
        /// Maps the acquisition name to a device routine and starts it as the acquisition task; an
        /// unrecognised name is reported through Error and no task is started.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            // C# string switches compare ordinally and case-sensitively, so names must match these
            // literals exactly; AcquireFusion has no case here and is reached only through the
            // DexisPlatinum fallback.
            switch (parameters.Name)
            {
                case "PlanmecaProSensor":
                    RunAcquisitionTask(AcquirePlanmeca);
                    break;
                case "SoProSoPix":
                    RunAcquisitionTask(AcquireSoPix);
                    break;
                case "DexisPlatinum":
                    RunAcquisitionTask(AcquireDtxStudioBridge);
                    break;
                case "E2VIntraoral":
                    RunAcquisitionTask(AcquireE2V);
                    break;
                default:
                    Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.", null);
                    return;
            }
        }

        /// <summary>
        /// Selects the first intraoral receptor reported by the Planmeca library, grabs one
        /// exposure into a temporary TIFF, rotates it and sends it with its spacing; the library is
        /// exited on success, on failure and on cancellation during the exposure wait.
        /// </summary>
        private void AcquirePlanmeca(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Filled by the initialize call and later reported as the attributes' SoftwareVersion.
            short version = 0;
            short retCode = Didapi.DIDAPI_initialize(ref version);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_initialize), retCode);

            // Reset so the probe loop runs at least once whatever initialize returned, since
            // CheckDidapiReturn did not throw.
            retCode = Didapi.DIDAPI_OK;
            short deviceNo = -1;
            int i = 0;
            // Probes device indices 0, 1, 2… until one reports an intraoral receptor or the call
            // stops returning OK; for example, a non-intraoral device at 0 and an intraoral one at
            // 1 gives deviceNo 1 after two passes.
            while (retCode == Didapi.DIDAPI_OK && deviceNo == -1)
            {
                // Scratch buffer handed to the inquiry call; it is allocated and freed on every
                // pass so nothing leaks if the call throws.
                var ptr = Marshal.AllocHGlobal(62);
                try
                {
                    short receptId = 0;
                    short frameType = 0;
                    short sensorId = 0;
                    short grabbingFrameType = 0;
                    short connectionStatus = 0;
                    retCode = Didapi.DIDAPI_inquire_devices(
                        (short)i,
                        ptr,
                        ref receptId,
                        ref frameType,
                        ref sensorId,
                        ref grabbingFrameType,
                        ref connectionStatus);

                    if (receptId == Didapi.DIDAPI_XRAY_INTRA)
                    {
                        deviceNo = (short)i;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
                i++;
            }

            // DEV_NOT_PRESENT is how the probe runs off the end of the device list, so only other
            // non-OK codes are checked as errors.
            if (retCode != Didapi.DIDAPI_DEV_NOT_PRESENT)
            {
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_devices), retCode);
            }

            // The loop ended without a match, so the library is exited before reporting that no
            // sensor was found.
            if (deviceNo == -1)
            {
                Didapi.DIDAPI_exit();
                throw new Exception("No sensors are connected.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            retCode = Didapi.DIDAPI_select_device(deviceNo);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_select_device), retCode);

            // Binning factor 2 or 1 from settings; it is kept because the pixel spacing reported
            // later is doubled when it is 2.
            var binning = AgentSettings.PlanmecaUseBinnedCapture ? 2 : 1;
            retCode = Didapi.DIDAPI_set_Dparam(Didapi.DIDAPI_PTAG_BINNING, binning);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_set_Dparam), retCode);

            // Set to 1 for the capture; the matching call with 0 is made after saving the image,
            // in the cancellation branch and in the failure handler.
            retCode = Didapi.DIDAPI_patient_selected(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retCode);

            short usedBits, columns, pixelSize, rows, grayLow, grayLevels;
            usedBits = columns = pixelSize = rows = grayLow = grayLevels = 0;
            // Of these outputs only pixelSize is used, as the spacing reported with the image.
            retCode = Didapi.DIDAPI_inquire_image(-1, -1, 1,
                ref usedBits, ref columns, ref pixelSize, ref rows, ref grayLow, ref grayLevels);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_image), retCode);

            SendAgentMessage("Initialized");

            // Grabbing is started before the status poll below so the sensor can move out of the
            // not-ready state.
            retCode = Didapi.DIDAPI_init_grabbing(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), retCode);

            // Wait for sensor status to switch to pre-exposure.
            short status = 0;
            // Polls every 250 ms while the sensor reports GRAB_NOT_READY; any other return value
            // ends the wait and Armed is reported.
            while (Didapi.DIDAPI_get_device_status(ref status) == Didapi.DIDAPI_GRAB_NOT_READY)
            {
                Thread.Sleep(250);
            }

            SendAgentMessage("Armed");
            string fileName = null;
            try
            {
                // Polls every 100 ms; the loop ends only when retCode is OK, which after GRAB_DONE
                // means finish_grabbing succeeded, while NOT_READY, BUSY or NO_IMAGE_DATA keep it
                // polling.
                do
                {
                    // Cancellation releases the sensor before throwing; the
                    // OperationCanceledException passes the catch filter below, so this cleanup is
                    // not repeated.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Release the sensor and throw.
                        retCode = Didapi.DIDAPI_patient_selected(0);
                        Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retCode);
                        Didapi.DIDAPI_exit();
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    Thread.Sleep(100);

                    short status2 = 0;
                    retCode = Didapi.DIDAPI_get_device_status(ref status2);
                    switch (retCode)
                    {
                        case Didapi.DIDAPI_GRAB_DONE:
                        case Didapi.DIDAPI_OK:
                            retCode = Didapi.DIDAPI_finish_grabbing();
                            // NO_IMAGE_DATA is tolerated: retCode stays non-OK, so the loop polls
                            // the status again instead of failing.
                            if (retCode == Didapi.DIDAPI_NO_IMAGE_DATA)
                            {
                                // Do nothing.
                            }
                            else
                            {
                                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_finish_grabbing), retCode);
                            }
                            break;
                        // A timeout reported by the sensor ends the capture with an error, which
                        // the catch below handles by releasing the sensor.
                        case Didapi.DIDAPI_GRAB_TIMEOUT:
                            throw new Exception("Acquisition time out.");
                        case Didapi.DIDAPI_GRAB_NOT_READY:
                            break;
                        case Didapi.DIDAPI_GRAB_BUSY:
                            break;
                        // Any other status goes through CheckDidapiReturn; if that returns without
                        // throwing, the loop continues because retCode is not OK.
                        default:
                            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_get_device_status), retCode);
                            break;
                    }
                } while (retCode != Didapi.DIDAPI_OK);

                SendAgentMessage("Triggered");

                // A fresh temporary file receives the TIFF; it is deleted in the finally block
                // below once the image is loaded or loading fails.
                fileName = Path.GetTempFileName();
                short status3 = 0;
                retCode = Didapi.DIDAPI_save_image(fileName, ref status3, Didapi.DIDAPI_TIFF);
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_save_image), retCode);

                retCode = Didapi.DIDAPI_patient_selected(0);
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), retCode);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Release the sensor and throw.
                Didapi.DIDAPI_patient_selected(0);
                // Return codes are ignored on this path so the original exception is rethrown
                // unchanged after the sensor is released.
                Didapi.DIDAPI_exit();
                // fileName is null if the failure came before the temporary file was created, so
                // only an existing name is deleted.
                if (fileName != null)
                {
                    File.Delete(fileName);
                }

                throw;
            }

            try
            {
                // Loaded from the temporary TIFF, which must happen before the finally block
                // deletes it.
                Image image = Image.Load(fileName);
                // The saved frame is turned 90 degrees before it is sent.
                image.Mutate(x => x.Rotate(SixLabors.ImageSharp.Processing.RotateMode.Rotate90));

                var sensorAttributes = new PlanmecaDeviceAttributes
                {
                    SoftwareVersion = version,
                    BinningMode = binning,
                    PixelSpacing = pixelSize
                };

                // With binning each output pixel covers two sensor pixels per side, so a reported
                // pixelSize of 20 becomes a spacing of 40.0.
                if (binning == 2)
                {
                    sensorAttributes.PixelSpacing *= 2.0;
                }

                SendAgentMessage("ImageReady", sensorAttributes);
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch (Exception ex)
            {
                // Any load or send failure is wrapped so the caller sees a Planmeca-specific
                // message with the cause as inner exception.
                throw new Exception("An error occurred during Planmeca acquisition.", ex);
            }
            finally
            {
                // Runs for both outcomes, so the temporary file is removed and the library exited
                // exactly once on this path.
                File.Delete(fileName);
                Didapi.DIDAPI_exit();
            }
        }

        /// <summary>
        /// Launches the bundled SOPIX2 app and waits for it to drop a TIFF into a Documents folder,
        /// then sends the first file found and deletes it.
        /// </summary>
        private void AcquireSoPix(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Output folder under the current user's Documents; it is created up front so
            // Directory.GetFiles below does not fail on a missing folder.
            var outputPath = $"/Users/{Environment.UserName}/Documents/SOPIX2";
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            // Starts the app through the macOS open command using the bundle's resource path; a
            // null process is reported as no sensor connected.
            var process = Process.Start("open", $"\"{Path.Combine(NSBundle.MainBundle.ResourcePath, $"SOPIX2.APP")}\"");
            if (process == null)
            {
                throw new Exception("No sensors are connected.");
            }

            // Initialized and Armed are sent together because the app, not this code, handles the
            // sensor.
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            bool acquired = false;
            // Polls the folder every 100 ms until an image is taken or the token is cancelled.
            while (!acquired && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(100);

                // Only the top folder is searched and only the .tiff extension matches.
                var fileNames = Directory.GetFiles(outputPath, "*.tiff");
                if (fileNames.Length > 0)
                {
                    SendAgentMessage("Triggered");
                }

                // The break after the first file means one image is sent per acquisition; deleting
                // it keeps a later acquisition from sending it again, while any other TIFFs stay
                // in the folder.
                foreach (var fileName in fileNames)
                {
                    var image = Image.Load(fileName);
                    // No spacing or serial is known for this device, so empty attributes are sent.
                    SendAgentMessage("ImageReady", new DeviceAttributes());
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                    File.Delete(fileName);
                    acquired = true;
                    break;
                }
            }

            // Reached without an image only when the loop stopped for cancellation, so this throws
            // OperationCanceledException.
            if (!acquired)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Drives the Fusion wrapper through initialize, enumerate, correction setup and arm, waits
        /// on the wrapper's static flags for exposure and image, then downloads and sends an 8-bit
        /// image.
        /// </summary>
        private void AcquireFusion(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fusion = new FusionWrapper();
            uint retCode = fusion.Initialize();
            FusionWrapper.CheckFuseReturn("fuseMac_Initialize", retCode);

            SendAgentMessage("Initialized");

            retCode = fusion.Enumerate();
            FusionWrapper.CheckFuseReturn("fuseMac_Enumerate", retCode);

            // Exactly one sensor must be present; zero and several are reported as different
            // errors.
            if (fusion.DeviceCount == 0)
            {
                throw new Exception("No sensors are connected.");
            }
            else if (fusion.DeviceCount > 1)
            {
                throw new Exception("Multiple sensors are connected.");
            }

            retCode = fusion.SetCorrectionPath();
            // Return code 79 from the correction setup is turned into a readable message before
            // the generic return-code check.
            if (retCode == 79u)
            {
                throw new Exception("Correction files are not available.");
            }

            FusionWrapper.CheckFuseReturn("fuseMac_SetCorrectionPath", retCode);

            retCode = fusion.Arm();
            FusionWrapper.CheckFuseReturn("fuseMac_Arm", retCode);

            // Check for a hardware error condition.
            if (FusionWrapper.HardwareError)
            {
                throw new Exception("Hardware error.");
            }

            SendAgentMessage("Armed");

            // XrayDetected and HardwareError are static flags that only change outside this
            // method; this loop sleeps 100 ms between checks and disarms before throwing on
            // cancellation.
            while (!FusionWrapper.XrayDetected && !FusionWrapper.HardwareError)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    fusion.Disarm();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Thread.Sleep(100);
            }

            // Check for a hardware error condition.
            if (FusionWrapper.HardwareError)
            {
                throw new Exception("Hardware error.");
            }

            SendAgentMessage("Triggered");

            // Wait for image to arrive.
            while (!FusionWrapper.ImageReady && !FusionWrapper.HardwareError)
            {
                Thread.Sleep(100);
            }

            // Check for a hardware error condition.
            if (FusionWrapper.HardwareError)
            {
                throw new Exception("Hardware error.");
            }

            // Download the image.
            retCode = fusion.GetImage();
            FusionWrapper.CheckFuseReturn("fuseMac_GetImage", retCode);

            // Release the sensor.
            retCode = fusion.Disarm();
            FusionWrapper.CheckFuseReturn("fuseMac_Disarm", retCode);

            // Create a normal image for display and diagnostics.
            var image = Image.LoadPixelData<L8>(fusion.Image, (int)fusion.Width, (int)fusion.Height);

            // Spacing comes from a setting rather than the device: 39 when binned capture is
            // configured, otherwise 19.5, exactly half.
            var attributes = new DeviceAttributes
            {
                PixelSpacing = AgentSettings.DexisUseBinnedCapture ? 39d : 19.5
            };

            SendAgentMessage("ImageReady", attributes);
            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        /// <summary>
        /// Captures through DTX Studio Bridge: an image already buffered there is sent and nothing
        /// else is done; otherwise the sensor is acquired with state callbacks; a setting can route
        /// this to the Fusion routine instead.
        /// </summary>
        private void AcquireDtxStudioBridge(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            if (AgentSettings.DexisForcePlatinumFallback)
            {
                AcquireFusion(parameters, cancellationToken);
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A new client per acquisition; it is released in the finally block only after
            // reservation succeeded.
            var client = new DtxClient();
            var connected = false;

            // Connect to DTX Studio Bridge.
            try
            {
                // Wait with the token throws OperationCanceledException on cancellation; faults in
                // the task surface as AggregateException, unwrapped in the catch below.
                client.Connect().Wait(cancellationToken);
                
                // Check for buffered image.
                var isPendingImage = false;

                // The callback runs only if the bridge hands back a buffered image; it reports
                // Armed, Triggered and ImageReady itself and sets isPendingImage so the live
                // acquisition is skipped.
                client.Reserve("IOSENSOR",
                    parameters.IsSingleAcquisition,
                    (device, image, bitmap) =>
                {
                    isPendingImage = true;

                    SendAgentMessage("Armed");
                    SendAgentMessage("Triggered");

                    var attributes = new DeviceAttributes
                    {
                        SerialNumber = device.serialNumber,
                        PixelSpacing = DtxClient.GetPixelSize(image)
                    };

                    SendAgentMessage("ImageReady", attributes);
                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                }).Wait(cancellationToken);
                // Marks the reservation as held, which the finally block uses to decide whether
                // Release is needed.
                connected = true;
                
                // Returning here still runs the finally block, so the reservation is released
                // after the buffered image is sent.
                if (isPendingImage)
                {
                    // An image was buffered in DTX Studio.
                    return;
                }

                SendAgentMessage("Initialized");
                
                // The bridge may repeat notifications; these flags make sure Armed and Triggered
                // are each sent at most once.
                var isArmed = false;
                var isExposed = false;

                client.Acquire(parameters.IsSingleAcquisition,
                    cancellationToken,
                    deviceState =>
                {
                    // Bridge the gap to the agent behavior state machine.
                    switch (deviceState)
                    {
                        case "armed.notification":
                            if (!isArmed)
                            {
                                isArmed = true;
                                SendAgentMessage("Armed");
                            }
                            break;
                        case "exposed.notification":
                            if (!isExposed)
                            {
                                isExposed = true;
                                SendAgentMessage("Triggered");
                            }
                            break;
                        // An abort reported by the bridge asks the base class to cancel the
                        // running acquisition task.
                        case "acquireAborted.notification":
                            CancelAcquisitionTask();
                            break;
                    }
                },
                (device, image, bitmap) =>
                {
                    var attributes = new DeviceAttributes
                    {
                        SerialNumber = device.serialNumber,
                        PixelSpacing = DtxClient.GetPixelSize(image)
                    };

                    SendAgentMessage("ImageReady", attributes);
                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                }).Wait(cancellationToken);
            }
            catch (AggregateException ae)
            {
                // Rethrows the innermost exception so callers see the device error instead of the
                // AggregateException wrapper.
                throw ae.GetBaseException();
            }
            finally
            {
                if (connected)
                {
                    // Release is given up to five seconds; Wait returns false on timeout without
                    // throwing, so a slow release does not hide the acquisition's own result.
                    client.Release().Wait(TimeSpan.FromSeconds(5));
                }
            }
        }

        /// <summary>
        /// Opens the one e2v sensor present, sets capture parameters by sensor type, optionally
        /// loads its correction file, arms it, waits for exposure, then downloads, corrects,
        /// orients and sends the image; every failure step closes the device if it was opened.
        /// </summary>
        private void AcquireE2V(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Stays zero until OpenDevice succeeds; catch blocks close the device only when it is
            // non-zero.
            IntPtr device = IntPtr.Zero;

            // Filled by GetDeviceInfo; its sensor type selects parameters, mask, orientation and
            // gamma below.
            e2vWrapper.XRay_DEVICE_INFO deviceInfo = default;

            // Initialize library if necessary.
            if (!e2vWrapper.IsInitialized)
            {
                var retCode = e2vWrapper.NativeMethods.XRay_InitLib();
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_InitLib), device);
                e2vWrapper.IsInitialized = true;
            }

            // Search for a single available device.
            var deviceCount = 1;
            var serialNumbers = Marshal.AllocHGlobal(260 * deviceCount);
            try
            {
                var bufferSize = 259;
                var retCode = e2vWrapper.NativeMethods.XRay_SearchDevices(serialNumbers, ref deviceCount, (uint)bufferSize);
                // A more-than-one-device error gets its own message; other failures fall through
                // to the generic return-code check.
                if (retCode == (int)e2vWrapper.tRetCode.eBad)
                {
                    var errorCode = e2vWrapper.NativeMethods.XRay_GetLastError();
                    if (errorCode == (int)e2vWrapper.tErrorCode.eMore_than_one_device)
                    {
                        throw new Exception("Multiple sensors are connected.");
                    }
                }

                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_SearchDevices), IntPtr.Zero);

                // A successful search can still report zero devices, which is treated as no sensor
                // connected.
                if (deviceCount == 0)
                {
                    throw new Exception("No sensors are connected.");
                }

                // The serial is read as an ANSI string from the start of the buffer, i.e. the
                // first device found.
                var deviceSerialNumber = Marshal.PtrToStringAnsi(serialNumbers);
                retCode = e2vWrapper.NativeMethods.XRay_OpenDevice(deviceSerialNumber, ref device);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_OpenDevice), device);

                retCode = e2vWrapper.NativeMethods.XRay_GetDeviceInfo(deviceSerialNumber, ref deviceInfo);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_GetDeviceInfo), device);
            }
            catch
            {
                if (device != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                }

                throw;
            }
            finally
            {
                // The serial buffer is freed whether opening succeeded or not; only the device
                // handle outlives this block.
                Marshal.FreeHGlobal(serialNumbers);
            }

            // Set sensor parameters based on type.
            bool binning;
            var parametersPointer = IntPtr.Zero;
            try
            {
                // eDemoniac600 uses the size-one settings and every other type the size-two
                // settings; the two structures differ only in which settings supply binning, gain,
                // integration time and triggering level.
                if (deviceInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600)
                {
                    binning = AgentSettings.e2vSizeOneSensorBinning;
                    var sensorParameters = new e2vWrapper.XRay_PARAM_DEMONIAC
                    {
                        nAutoRearm = (int)e2vWrapper.tOnOff.eOff,
                        nBiningMode = binning ? (int)e2vWrapper.tON_OFF.eON : (int)e2vWrapper.tON_OFF.eOFF,
                        nChainOffsetSelection = (int)e2vWrapper.tOffset.eTriggering_level,
                        nGain = AgentSettings.e2vSizeOneSensorGain,
                        nIntegerMode = (int)e2vWrapper.tOnOff.eOff,
                        nIntegrationTime = AgentSettings.e2vSizeOneSensorIntegrationTime,
                        nManualChainOffset = (int)e2vWrapper.tOffset.eLOW,
                        nTriggeringLevel = AgentSettings.e2vSizeOneTriggeringLevel,
                        nTriggerMode = (int)e2vWrapper.tTriggerMode.eAuto
                    };

                    // The structure is copied into unmanaged memory so SetParameters can receive
                    // it as a pointer; the finally block destroys and frees it.
                    parametersPointer = Marshal.AllocHGlobal(Marshal.SizeOf(sensorParameters));
                    Marshal.StructureToPtr(sensorParameters, parametersPointer, false);
                }
                else
                {
                    binning = AgentSettings.e2vSizeTwoSensorBinning;
                    var sensorParameters = new e2vWrapper.XRay_PARAM_DEMONIAC
                    {
                        nAutoRearm = (int)e2vWrapper.tOnOff.eOff,
                        nBiningMode = binning ? (int)e2vWrapper.tON_OFF.eON : (int)e2vWrapper.tON_OFF.eOFF,
                        nChainOffsetSelection = (int)e2vWrapper.tOffset.eTriggering_level,
                        nGain = AgentSettings.e2vSizeTwoSensorGain,
                        nIntegerMode = (int)e2vWrapper.tOnOff.eOff,
                        nIntegrationTime = AgentSettings.e2vSizeTwoSensorIntegrationTime,
                        nManualChainOffset = (int)e2vWrapper.tOffset.eLOW,
                        nTriggeringLevel = AgentSettings.e2vSizeTwoTriggeringLevel,
                        nTriggerMode = (int)e2vWrapper.tTriggerMode.eAuto
                    };

                    parametersPointer = Marshal.AllocHGlobal(Marshal.SizeOf(sensorParameters));
                    Marshal.StructureToPtr(sensorParameters, parametersPointer, false);
                }

                // Both branches assign binning before this point; it is reused later when building
                // the sensor mask.
                var retCode = e2vWrapper.NativeMethods.XRay_SetParameters(device, parametersPointer, deviceInfo.eSensorType);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_SetParameters), device);
            }
            catch
            {
                if (device != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                }

                throw;
            }
            finally
            {
                Marshal.DestroyStructure(parametersPointer, typeof(e2vWrapper.XRay_PARAM_DEMONIAC));
                Marshal.FreeHGlobal(parametersPointer);
            }

            var sensorInfo = default(e2vWrapper.XRay_SENSOR_INFO);
            uint serialNumber;
            try
            {
                var retCode = e2vWrapper.NativeMethods.XRay_GetSensorInfo(device, ref sensorInfo);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_GetSensorInfo), device);

                // The serial becomes the correction file name: for serial 12345 the path is
                // e2vCorrectionPath/12345.raw, since ChangeExtension appends .raw to a name
                // without one.
                serialNumber = e2vWrapper.GetE2VSerial(sensorInfo.pcSerialNumber);

                // Skipped when the setting turns calibration off; otherwise a missing file stops
                // the capture before arming.
                if (!AgentSettings.e2vDoNotUseCalibration)
                {
                    // Check for the presence of the correction file.
                    var offsetFilePath = Path.Combine(AgentSettings.e2vCorrectionPath, serialNumber.ToString(CultureInfo.InvariantCulture));
                    offsetFilePath = Path.ChangeExtension(offsetFilePath, ".raw");
                    if (!File.Exists(offsetFilePath))
                    {
                        throw new Exception("Correction files are not available.");
                    }

                    // Calibrate the sensor.
                    retCode = e2vWrapper.NativeMethods.XRay_LoadCorrectionImageFile(device, offsetFilePath);
                    e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_LoadCorrectionImageFile), device);
                }
            }
            catch
            {
                if (device != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                }

                throw;
            }

            SendAgentMessage("Initialized");

            // Arm the sensor.
            {
                try
                {
                    // Armed in soft-trigger mode; a failure closes the device before rethrowing.
                    var retCode = e2vWrapper.NativeMethods.XRay_ArmDevice(device, (int)e2vWrapper.tExposureMode.eSoft_trigger);
                    e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_ArmDevice), device);
                }
                catch
                {
                    if (device != IntPtr.Zero)
                    {
                        e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                    }

                    throw;
                }
            }

            SendAgentMessage("Armed");

            // Wait for X-ray.
            {
                try
                {
                    int retCode;
                    do
                    {
                        // Waits in 200 ms slices; eBad with a timeout error means no image yet and
                        // the loop retries until an image arrives or the token is cancelled, while
                        // other errors go to the exception check.
                        retCode = e2vWrapper.NativeMethods.XRay_WaitForImage(device, 200);
                        if (retCode == (int)e2vWrapper.tRetCode.eBad && e2vWrapper.NativeMethods.XRay_GetLastError() != (int)e2vWrapper.tErrorCode.eTimeout)
                        {
                            e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_WaitForImage), device);
                        }
                    } while (retCode == (int)e2vWrapper.tRetCode.eBad && !cancellationToken.IsCancellationRequested);
                }
                catch
                {
                    // Disarming before closing leaves the sensor unarmed when the wait fails.
                    if (device != IntPtr.Zero)
                    {
                        e2vWrapper.NativeMethods.XRay_DisarmDevice(device);
                        e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                    }

                    throw;
                }

                // Cancellation ends the wait loop without throwing, so the sensor is disarmed and
                // closed here before OperationCanceledException is raised.
                if (cancellationToken.IsCancellationRequested)
                {
                    var retCode = e2vWrapper.NativeMethods.XRay_DisarmDevice(device);
                    e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_DisarmDevice), device);

                    // Force the sensor to release.
                    retCode = e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                    e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_CloseDevice), device);

                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            SendAgentMessage("Triggered");

            var fileSize = 0;
            try
            {
                // The reported byte size sizes both the unmanaged download buffer and the managed
                // copy.
                var retCode = e2vWrapper.NativeMethods.XRay_GetImageFileSize(device, ref fileSize);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_GetImageFileSize), device);
            }
            catch
            {
                if (device != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                }

                throw;
            }

            var pPixelBuffer = Marshal.AllocHGlobal(fileSize);
            var pixelBuffer = new byte[fileSize];
            try
            {
                var retCode = e2vWrapper.NativeMethods.XRay_GetImageFile(device, pPixelBuffer, fileSize, IntPtr.Zero, 0);
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_GetImageFile), device);

                // The handle is zeroed before its return code is checked so a failure here does
                // not make the catch block close the device a second time.
                retCode = e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                device = IntPtr.Zero;
                e2vWrapper.ThrowSensorExceptionForRetCode(retCode, nameof(e2vWrapper.NativeMethods.XRay_CloseDevice), device);

                // The mask depends on sensor type, dimensions and binning; AutoExposure rewrites
                // the unmanaged buffer in place before it is copied out.
                using (var mask = e2vWrapper.CreateSensorMask(deviceInfo.eSensorType,
                    sensorInfo.usWidth, sensorInfo.usHeight,
                    binning))
                {
                    AutoExposure.Apply(pPixelBuffer, mask, sensorInfo.usWidth, sensorInfo.usHeight, true);
                }

                Marshal.Copy(pPixelBuffer, pixelBuffer, 0, pixelBuffer.Length);
            }
            catch
            {
                if (device != IntPtr.Zero)
                {
                    e2vWrapper.NativeMethods.XRay_CloseDevice(device);
                }

                throw;
            }
            finally
            {
                // The unmanaged buffer is freed in all cases; only the managed copy is used from
                // here on.
                Marshal.FreeHGlobal(pPixelBuffer);
            }

            // Assumes two bytes per pixel: each output pixel keeps the second byte of its pair and
            // inverts it, so a second byte of 48 yields 207; pixelBuffer must hold at least width
            // × height × 2 bytes.
            var pixels = new byte[sensorInfo.usWidth * sensorInfo.usHeight];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = pixelBuffer[i * 2 + 1];
                pixels[i] = (byte)(255 - pixels[i]);
            }

            var image = Image.LoadPixelData<L8>(pixels, sensorInfo.usWidth, sensorInfo.usHeight);

            // eDemoniac900 with the rotate setting gets only a horizontal flip; every other case
            // gets Rotate180 followed by a horizontal flip, which amounts to a vertical flip.
            if(deviceInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac900 && AgentSettings.e2vSizeTwoRotate180)
            {
                image.Mutate(x => x.Flip(FlipMode.Horizontal));
            }
            else
            {
                image.Mutate(x => x.RotateFlip(RotateMode.Rotate180, FlipMode.Horizontal));
            }

            // Gamma settings are stored in hundredths, so a setting of 120 applies a gamma of 1.2;
            // eDemoniac600 uses the size-one value and other types the size-two value.
            ImageUtility.Imaging.Gamma(image, deviceInfo.eSensorType == e2vWrapper.tSensorType.eDemoniac600 ? AgentSettings.e2vSizeOneSensorGamma / 100.0d : AgentSettings.e2vSizeTwoSensorGamma / 100.0d);

            // Only the serial is reported for e2v; no pixel spacing is set in these attributes.
            var attributes = new DeviceAttributes
            {
                SerialNumber = serialNumber.ToString(CultureInfo.InvariantCulture)
            };

            SendAgentMessage("ImageReady", attributes);
            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }
    }
}
