/*
 * Runs one panoramic or cephalometric image acquisition on a Planmeca device through the Didapi
 * wrapper. BeginAcquisition picks the routine from the device name, and AcquirePlanmeca hands it
 * to RunAcquisitionTask. AcquirePlanmeca initializes the interface, scans the devices for the
 * sensor that matches the category, selects that sensor and a patient, and arms grabbing. It then
 * polls every 100 ms until the image is finished, saves it to a temporary TIFF, loads it with
 * ImageSharp and sends it on. Progress goes out as "Initialized", "Armed", "Triggered" and then
 * "ImageReady", and cancellation is checked between the steps.
 */
using System;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using Acquisition_Agent.Wrappers.Planmeca;
using System.IO;
using System.Threading;
using SixLabors.ImageSharp;
using Acquisition_Agent.Models;

namespace Acquisition_Agent.Behaviors
{
    public class DigitalPanCephBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "PlanmecaProMax":
                    RunAcquisitionTask(AcquirePlanmeca);
                    break;
                default:
                    // An unrecognised device name is reported through Error and no acquisition
                    // task is started.
                    Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.", null);
                    break;
            }
        }

        private void AcquirePlanmeca(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            // try to stop acquisition if cancelled
            cancellationToken.ThrowIfCancellationRequested();

            // Initialize
            short nSoftwareVersion = 0;
            // The software version filled in here is kept until the end and reported in the
            // ImageReady attributes.
            short nReturnCode = Didapi.DIDAPI_initialize(ref nSoftwareVersion);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_initialize), nReturnCode);

            cancellationToken.ThrowIfCancellationRequested();

            // Get sensor
            nReturnCode = Didapi.DIDAPI_OK;
            short nSensor;
            switch(parameters.Category)
            {
                case "Panoramic":
                    // digital panoramic sensor
                    nSensor = Didapi.DIDAPI_XRAY_PAN;
                    break;
                case "Cephalometric":
                    // digital cephalometric sensor
                    nSensor = Didapi.DIDAPI_XRAY_CEPH;
                    break;
                default:
                    // An unknown category stops the run here, before any device is scanned.
                    throw new ArgumentOutOfRangeException(parameters.Category);
            }

            // setup in to find sensor
            short nDeviceIndex = -1;
            short i = 0;

            // loop while inquiring sensor until found
            while(nReturnCode == Didapi.DIDAPI_OK &&
                nDeviceIndex == -1)
            {
                // A new 62-byte unmanaged buffer is allocated for each inquiry and freed in the
                // finally block, so no iteration leaks native memory even if the call throws.
                var pDeviceData = System.Runtime.InteropServices.Marshal.AllocHGlobal(62);
                try
                {
                    short nDeviceNumber = 0;
                    short nHasPatient = 0;
                    short nAcquisition = 0;
                    short nKernelMode = 0;
                    short nIsConfigured = 0;
                    nReturnCode = Didapi.DIDAPI_inquire_devices(
                        i,
                        pDeviceData,
                        ref nDeviceNumber,
                        ref nHasPatient,
                        ref nAcquisition,
                        ref nKernelMode,
                        ref nIsConfigured);

                    // The loop ends as soon as a device number matches the wanted sensor. For
                    // example, if index 0 reports the panoramic sensor and the category is
                    // Cephalometric, i moves on to 1 and the scan continues.
                    if(nDeviceNumber == nSensor)
                    {
                        nDeviceIndex = i;
                    }
                }
                finally
                {
                    if(pDeviceData != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pDeviceData);
                    }
                }
                // next sensor, if any
                i++;
            }

            // device not ready
            if(nReturnCode != Didapi.DIDAPI_DEV_NOT_PRESENT)
            {
                // The scan also stops when an inquiry returns anything other than OK.
                // DEV_NOT_PRESENT is not passed to the check, while every other code is, including
                // OK when the sensor was found.
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_devices), nReturnCode);
            }

            // sensor not configured
            if(nDeviceIndex == -1)
            {
                // DIDAPI_exit pairs the earlier initialize before the missing-sensor error is
                // raised.
                Didapi.DIDAPI_exit();
                throw new Exception("No sensors are connected.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Select device
            nReturnCode = Didapi.DIDAPI_select_device(nDeviceIndex);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_select_device), nReturnCode);

            // Select patient
            nReturnCode = Didapi.DIDAPI_patient_selected(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), nReturnCode);

            // Zeroed shorts serve as the ref outputs for the image inquiry.
            var mode = new short();
            var priority = new short();
            var scale = new short();
            var color = new short();
            var enhance = new short();
            var magnify = new short();
            nReturnCode = Didapi.DIDAPI_inquire_image(
                -1,
                -1,
                1,
                ref mode,
                ref priority,
                ref scale,
                ref color,
                ref enhance,
                ref magnify);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_inquire_image), nReturnCode);  
            
            SendAgentMessage("Initialized");

            // Start acquisition
            nReturnCode = Didapi.DIDAPI_init_grabbing(1);
            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), nReturnCode);

            SendAgentMessage("Armed");

            string tempFile = null;
            // If a failure other than cancellation happens while waiting, saving or deselecting,
            // the catch below deselects the patient, exits and deletes any temporary file before
            // rethrowing. Cancellation is excluded because the wait loop has already done its own
            // cleanup.
            try
            {
                // wait loop, throw exception if cancelled
                var nAcqStatus = new short();
                do
                {
                    if(cancellationToken.IsCancellationRequested)
                    {
                        // On cancellation the loop deselects the patient and exits before throwing
                        // OperationCanceledException, so the sensor is released first.
                        nReturnCode = Didapi.DIDAPI_patient_selected(0);
                        Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), nReturnCode);
                        Didapi.DIDAPI_exit();
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                
                    // Sleeping between status reads keeps the poll rate at about ten checks a
                    // second.
                    System.Threading.Thread.Sleep(100);

                    // check status
                    nReturnCode = Didapi.DIDAPI_get_device_status(ref nAcqStatus);
                    switch(nReturnCode)
                    {
                        case Didapi.DIDAPI_OK:
                            // reading to start
                            nReturnCode = Didapi.DIDAPI_finish_grabbing();
                            // A status of OK means an image can be read. finish_grabbing either
                            // completes it or reports it unfinished.
                            if(nReturnCode == Didapi.DIDAPI_IMAGE_UNFINISHED)
                            {
                                // input buffer full, restart grabbing
                                nReturnCode = Didapi.DIDAPI_init_grabbing(1);
                                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_init_grabbing), nReturnCode);

                                // Forcing GRAB_BUSY here keeps the do-while running after grabbing
                                // is restarted, because the loop ends only on DIDAPI_OK.
                                nReturnCode = Didapi.DIDAPI_GRAB_BUSY;
                            }
                            else
                            {
                                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_finish_grabbing), nReturnCode);
                            }
                            break;
                        case Didapi.DIDAPI_GRAB_TIMEOUT:
                            throw new Exception("Acquisition time out.");
                        // These codes are distinct case labels, so each differs from DIDAPI_OK,
                        // and the loop simply polls again.
                        case Didapi.DIDAPI_GRAB_NOT_READY:
                        case Didapi.DIDAPI_GRAB_BUSY:
                        case Didapi.DIDAPI_GRAB_DONE:
                            break;
                        default:
                            Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_get_device_status), nReturnCode);
                            break;
                    }
                }
                // while the acq in progress
                while(nReturnCode != Didapi.DIDAPI_OK);

                SendAgentMessage("Triggered");
            
                // Get image
                tempFile = Path.GetTempFileName();
                var tempFileFormat = new short();
                // The finished image is written as TIFF to the temporary path, which is then read
                // back below.
                nReturnCode = Didapi.DIDAPI_save_image(tempFile, ref tempFileFormat, Didapi.DIDAPI_TIFF);
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_save_image), nReturnCode);

                // Deselect patient
                nReturnCode = Didapi.DIDAPI_patient_selected(0);
                Didapi.CheckDidapiReturn(nameof(Didapi.DIDAPI_patient_selected), nReturnCode);
            }
            catch(Exception ex) when (!(ex is OperationCanceledException))
            {
                // Release the sensor and throw.
                Didapi.DIDAPI_patient_selected(0);
                Didapi.DIDAPI_exit();
                if(tempFile != null)
                {
                    File.Delete(tempFile);
                }

                throw;
            }

            // Every outcome of this block, success or failure, deletes the temporary file and
            // calls DIDAPI_exit in the finally clause.
            try
            {
                using Image image = Image.Load(tempFile);

                var attributes = new PlanmecaDeviceAttributes()
                {
                    SoftwareVersion = nSoftwareVersion
                };
                SendAgentMessage("ImageReady", attributes);
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
            }
            catch(Exception ex)
            {
                // Any load or send failure is wrapped with the original exception kept as the
                // inner exception.
                throw new Exception("An error occurred during Planmeca acquisition.", ex);
            }
            finally
            {
                File.Delete(tempFile);

                // Finish
                Didapi.DIDAPI_exit();
            }

        }
    }
}
