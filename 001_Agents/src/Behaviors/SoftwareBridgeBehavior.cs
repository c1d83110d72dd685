/*
 * Bridges three external imaging programs into the agent's acquisition flow, choosing one by the
 * device name in each request. BeginAcquisition hands one of three acquire methods to
 * RunAcquisitionTask, and OnMessage routes OpenImage requests to open methods that reopen an
 * earlier item from the BridgeKey written at acquisition. The PmBridge and OPPWebAPIClient methods
 * register the patient, record the IDs already present, send Initialized and Armed, then poll for
 * unseen IDs. The third method creates a session and polls it until it returns images. Each new
 * item is announced with ImageReady and its SoftwareBridgeDeviceAttributes before its data and
 * thumbnail are sent, and a single acquisition stops after the first item.
 */
using Acquisition_Agent.Wrappers.OppWebAPI;
using static Acquisition_Agent.Wrappers.OppWebAPI.OPPWebAPIContracts;
using Acquisition_Agent.Wrappers.Planmeca;
using Acquisition_Agent.Wrappers.Shadewave;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using BitFactory.Logging;
using GalneZo.Common;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Acquisition_Agent.Behaviors
{
    public class SoftwareBridgeBehavior : AcquisitionBehavior
    {
        #region protected methods
        /// <summary>
        /// The base handler runs first for every message; only OpenImage gets extra routing here,
        /// and other message types pass through the switch unchanged.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            base.OnMessage(agentMessage);
            switch (agentMessage.Message)
            {
                case MessageBroker.OpenImage:
                    OpenImage(MessageBroker.Deserialize<OpenImage>(agentMessage.Data));
                    break;
            }
        }

        /// <summary>
        /// Each case hands RunAcquisitionTask a method that takes the parameters and a
        /// CancellationToken. An unknown name is reported through Error and starts no task.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "RomexisSoftware":
                    RunAcquisitionTask(AcquireRomexisSoftware);
                    break;
                case "DtxStudioSoftware":
                    RunAcquisitionTask(AcquireDtxStudioSoftware);
                    break;
                case "ShadewaveSoftware":
                    RunAcquisitionTask(AcquireShadewaveSoftware);
                    break;
                default:
                    Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Uses the same device names as BeginAcquisition, and each open method relies on the
        /// BridgeKey format its acquire method wrote.
        /// </summary>
        void OpenImage(OpenImage openImage)
        {
            switch (openImage.Name)
            {
                case "RomexisSoftware":
                    OpenRomexisImage(openImage);
                    break;
                case "DtxStudioSoftware":
                    OpenDtxStudioImage(openImage);
                    break;
                case "ShadewaveSoftware":
                    OpenShadewaveImage(openImage);
                    break;
                default:
                    Error($"Unknown device name: {openImage.Name} in {BehaviorName} OpenImage.");
                    break;
            }
        }

        private void AcquireRomexisSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            PmBridge.DxStart();

            PmBridge.ImageCount imageCount = new PmBridge.ImageCount();
            // Every text field becomes a zero-terminated UTF-8 byte array for the PmBridge calls;
            // a patient ID of 123 becomes four bytes, the three digits and a trailing zero. A
            // birth date is formatted as yyyyMMdd first, and a missing one yields just the
            // terminator.
            byte[] cPatientID = Encoding.UTF8.GetBytes($"{parameters.PreferredPatientId}\0");
            byte[] cDateOfBirthday = Encoding.UTF8.GetBytes($"{parameters.DateOfBirth?.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd")}\0");
            byte[] cPatientLastName = Encoding.UTF8.GetBytes($"{parameters.LastName}\0");
            byte[] cPatientFirstName = Encoding.UTF8.GetBytes($"{parameters.FirstName}\0");
            byte[] cComment = Encoding.UTF8.GetBytes($"\0");
            byte[] cSSN = Encoding.UTF8.GetBytes($"\0");

            // Select specified patient or create a new patient
            short returnCode = PmBridge.DxSelectPatient(cPatientID, ref imageCount);
            // A not-found result inserts the patient. Any other result is checked first, then the
            // stored record is updated, so names or birth date changed in the request are written
            // back.
            if (returnCode == PmBridge.PMB_PATIENT_NOT_FOUND)
            {
                returnCode = PmBridge.DxInsertPatient(cPatientID, cPatientLastName, cPatientFirstName, cDateOfBirthday, cComment);
                PmBridge.CheckPmBridgeReturn("DxInsertPatient", returnCode);
            }
            else
            {
                PmBridge.CheckPmBridgeReturn("DxSelectPatient", returnCode);

                returnCode = PmBridge.DxUpdatePatient_Ex(cPatientID, cPatientLastName, cPatientFirstName, cDateOfBirthday, cComment, cSSN);
                PmBridge.CheckPmBridgeReturn("DxUpdatePatient_Ex", returnCode);
            }

            // Baseline of the patient's existing image IDs, using the count from the first
            // DxSelectPatient; the polling loop reports only IDs missing from this list.
            List<int> knownImageIds = new List<int>();
            for (short index = 0; index < imageCount.nImageCount; index++)
            {
                long[] lImagePara = new long[20];
                short[] sTeethPara = new short[33];
                // DxInquireImage fills both buffers through references to their first elements;
                // the image ID is then read at the DxInfo.lPara_imageID index.
                returnCode = PmBridge.DxInquireImage(index, ref lImagePara[0], ref sTeethPara[0]);
                PmBridge.CheckPmBridgeReturn("DxInquireImage", returnCode);

                knownImageIds.Add((int)lImagePara[(int)PmBridge.DxInfo.lPara_imageID]);
            }

            returnCode = PmBridge.DxSetWindowPlacement(1u);
            PmBridge.CheckPmBridgeReturn("DxSetWindowPlacement", returnCode);
            // Module number for DxSelectRmxModule, chosen by category; a category not listed keeps
            // 1.
            short rmxModule = 1;
            switch (parameters.Category)
            {
                case AgentCategory.DigitalSensor:
                case AgentCategory.Panoramic:
                case AgentCategory.Cephalometric:
                case AgentCategory.IntraoralCamera:
                    rmxModule = 4;
                    break;
                case AgentCategory.ThreeDeeModel:
                    rmxModule = 7;
                    break;
                case AgentCategory.ThreeDeeVolume:
                    rmxModule = 5;
                    break;
            }
            returnCode = PmBridge.DxSelectRmxModule(rmxModule);
            PmBridge.CheckPmBridgeReturn("DxSelectRmxModule", returnCode);

            // Initialized and Armed are sent only after patient selection, window placement and
            // module selection have gone through their return checks.
            SendAgentMessage(MessageBroker.Initialized);
            SendAgentMessage(MessageBroker.Armed);

            bool singleImageReceived = false;
            // Polls every 100 ms; re-selecting the patient refreshes imageCount with the current
            // number of stored images.
            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(100);
                returnCode = PmBridge.DxSelectPatient(cPatientID, ref imageCount);
                // A not-running result cancels the task and leaves the loop. A busy result skips
                // the cycle before the return check can raise anything.
                if (returnCode == PmBridge.PMB_DX_NOT_RUNNING)
                {
                    CancelAcquisitionTask();
                    break;
                }
                if (returnCode == PmBridge.PMB_DX_BUSY) continue;
                PmBridge.CheckPmBridgeReturn("DxSelectPatient", returnCode);
                // Equal counts mean nothing new, so the inquiry is skipped. With 3 known IDs and a
                // count of 4, all four indexes are inquired, and the three known ones are skipped
                // by the Contains check below.
                if (knownImageIds.Count == imageCount.nImageCount) continue;

                for (short index = 0; index < imageCount.nImageCount; index++)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    long[] lImagePara = new long[20];
                    short[] sTeethPara = new short[33];
                    returnCode = PmBridge.DxInquireImage(index, ref lImagePara[0], ref sTeethPara[0]);
                    PmBridge.CheckPmBridgeReturn("DxInquireImage", returnCode);

                    int imageID = (int)lImagePara[(int)PmBridge.DxInfo.lPara_imageID];
                    if (knownImageIds.Contains(imageID)) continue;
                    // The ID is recorded before the exposure-type check, so an item of type 9 is
                    // never reported, even on later passes.
                    knownImageIds.Add(imageID);
                    if (lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 9) continue;

                    SendAgentMessage(MessageBroker.Triggered);

                    string bmpFilePath = Path.Combine(Path.GetTempPath(), $"Romexis_{imageID}.bmp");
                    // Model data is requested only for the 3D model category outside image
                    // acquisition. In that case an exposure of type 8 goes to a temp file with the
                    // same name but an .stl extension.
                    bool getModelVolume = parameters.Category == AgentCategory.ThreeDeeModel && !parameters.IsImageAcquisition;
                    if (lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 8 && getModelVolume)
                    {
                        bmpFilePath = Path.ChangeExtension(bmpFilePath, "stl");
                    }
                    byte[] bmpFilePathBytes = Encoding.UTF8.GetBytes($"{bmpFilePath}\0");

                    // Types 5, 6, 7 and 11, and type 8 when no model volume is wanted, use
                    // DxGetOverviewImageByID; every other type uses DxGetImageByID. Since && binds
                    // tighter than ||, getModelVolume qualifies only type 8.
                    DateTime startTimeMoment = DateTime.Now;
                    // Try to export for 5 seconds before timing out
                    if (lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 5
                        || lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 6
                        || lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 7
                        || lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 11
                        || lImagePara[(int)PmBridge.DxInfo.lPara_iExposureType] == 8 && !getModelVolume)
                    {
                        // Seeding the code with WRITE_IMAGE_FAILED makes the loop call the export
                        // at least once. It retries every 250 ms while the write keeps failing,
                        // and the last code, success or not, is then checked.
                        returnCode = PmBridge.PMB_WRITE_IMAGE_FAILED;
                        while (returnCode == PmBridge.PMB_WRITE_IMAGE_FAILED && DateTime.Now - startTimeMoment < TimeSpan.FromSeconds(5))
                        {
                            Thread.Sleep(250);
                            returnCode = PmBridge.DxGetOverviewImageByID(imageID, 2, bmpFilePathBytes);
                        }
                        PmBridge.CheckPmBridgeReturn("DxGetOverviewImageByID", returnCode);
                    }
                    else
                    {
                        // Same seeded retry as above, for the full image export.
                        returnCode = PmBridge.PMB_WRITE_IMAGE_FAILED;
                        while (returnCode == PmBridge.PMB_WRITE_IMAGE_FAILED && DateTime.Now - startTimeMoment < TimeSpan.FromSeconds(5))
                        {
                            Thread.Sleep(250);
                            returnCode = PmBridge.DxGetImageByID(imageID, 1, 1, 2, bmpFilePathBytes);
                        }
                        PmBridge.CheckPmBridgeReturn("DxGetImageByID", returnCode);
                    }
                    try
                    {
                        // BridgeKey stores the numeric image ID in invariant culture, which
                        // OpenRomexisImage later parses back with int.Parse.
                        SoftwareBridgeDeviceAttributes deviceAttributes = new SoftwareBridgeDeviceAttributes
                        {
                            BridgeTeeth = PmBridge.DxToothMaskToToothNumbers(sTeethPara),
                            BridgeKey = imageID.ToString(CultureInfo.InvariantCulture),
                            PerformAutoRotate = false
                        };

                        // The extension chosen above decides the handling: a .bmp is decoded and
                        // sent as an image, and anything else is read as raw model bytes. In both
                        // branches the temp file is deleted right after loading, and ImageReady
                        // with the attributes precedes the data.
                        if (Path.GetExtension(bmpFilePath) == ".bmp")
                        {
                            Image image = Image.Load(bmpFilePath);
                            File.Delete(bmpFilePath);
                            SendAgentMessage(MessageBroker.ImageReady, deviceAttributes);
                            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                        }
                        else
                        {
                            byte[] modelBytes = File.ReadAllBytes(bmpFilePath);
                            File.Delete(bmpFilePath);
                            SendAgentMessage(MessageBroker.ImageReady, deviceAttributes);
                            SendModelAndThumbnail(modelBytes);
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any load, delete or send failure is rethrown with the temp path
                        // attached, which ends the acquisition method.
                        throw new Exception($@"An error occurred during software bridge import of file: {bmpFilePath}", ex);
                    }

                    // For a single acquisition, the flag breaks this inner loop here and the outer
                    // loop just below.
                    if (parameters.IsSingleAcquisition)
                    {
                        singleImageReceived = true;
                        break;
                    }
                }

                if (parameters.IsSingleAcquisition && singleImageReceived) break;
            }

            // Reached when the loop ends by cancellation, by a not-running result or by a received
            // single image. The final check then turns a cancelled run into an
            // OperationCanceledException.
            PmBridge.DxDeselectPatient();
            PmBridge.DxExit();

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenRomexisImage(OpenImage openImage)
        {
            PmBridge.DxStart();

            PmBridge.ImageCount imageCount = new PmBridge.ImageCount();
            byte[] cPatientID = Encoding.UTF8.GetBytes($"{openImage.PreferredPatientId}\0");
            byte[] cDateOfBirthday = Encoding.UTF8.GetBytes($"{openImage.DateOfBirth?.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd")}\0");
            byte[] cPatientLastName = Encoding.UTF8.GetBytes($"{openImage.LastName}\0");
            byte[] cPatientFirstName = Encoding.UTF8.GetBytes($"{openImage.FirstName}\0");
            byte[] cComment = Encoding.UTF8.GetBytes($"\0");
            byte[] cSSN = Encoding.UTF8.GetBytes($"\0");

            // Select specified patient
            short returnCode = PmBridge.DxSelectPatient(cPatientID, ref imageCount);
            // Unlike acquisition, the patient must already exist: the select result is checked
            // with no insert fallback.
            PmBridge.CheckPmBridgeReturn("DxSelectPatient", returnCode);

            returnCode = PmBridge.DxSetWindowPlacement(1u);
            PmBridge.CheckPmBridgeReturn("DxSetWindowPlacement", returnCode);

            // BridgeKey must parse as an integer, the image ID written during acquisition.
            returnCode = PmBridge.DxOpenImage(-1, int.Parse(openImage.BridgeKey));
            PmBridge.CheckPmBridgeReturn("DxOpenImage", returnCode);

            SendAgentMessage(MessageBroker.ImageOpened);
        }

        /// <summary>
        /// The OPPWebAPIClient tasks are run synchronously by blocking on Wait or Result.
        /// AggregateExceptions from those calls are sorted out by the catch at the end.
        /// </summary>
        private void AcquireDtxStudioSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            try
            {
                using (OPPWebAPIClient ioppWebApi = new OPPWebAPIClient())
                {
                    ioppWebApi.Connect().Wait(cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Select or Create user
                    string patientId = parameters.PreferredPatientId;

                    DTXPatient patient = new DTXPatient
                    {
                        id = patientId,
                        birthdate = parameters.DateOfBirth == null ? string.Empty : parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd"),
                        firstName = parameters.FirstName,
                        lastName = parameters.LastName,
                        gender = parameters.Gender
                    };

                    ioppWebApi.UpdatePatient(patient, true).Wait(cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    ImageResponseMessage imageResponseMessage = ioppWebApi.RequestImages(patientId, cancellationToken).Result;

                    cancellationToken.ThrowIfCancellationRequested();

                    // Baseline of image IDs already present; later listings report only IDs
                    // missing from this list.
                    List<string> knownImageIds = imageResponseMessage.images.Select(image => image.id).ToList();
                    List<string> knownCtDataIds = new List<string>();
                    List<string> knownThreeDeeSurfaceIds = new List<string>();

                    bool getCtData = false;
                    // CT scans are polled only for the 3D volume category. If the initial listing
                    // fails, a warning is logged and the flag is reset, so acquisition goes on
                    // with plain images only.
                    if (parameters.Category == AgentCategory.ThreeDeeVolume)
                    {
                        try
                        {
                            getCtData = true;

                            CTDataResponseMessage ctDataResponseMessage = ioppWebApi.RequestCTData(patientId, cancellationToken).Result;

                            cancellationToken.ThrowIfCancellationRequested();

                            knownCtDataIds = ctDataResponseMessage.scans.Select(scan => scan.id).ToList();
                        }
                        catch (Exception ex)
                        {
                            MainClass.Logger.LogWarning($"Error retrieving DTX Studio CT Data: {ex.Message}");
                            MainClass.Logger.LogWarning(ex);
                            getCtData = false;
                        }
                    }

                    bool getThreeDeeSurfaces = false;
                    // Same fallback pattern for 3D surfaces under the 3D model category.
                    if (parameters.Category == AgentCategory.ThreeDeeModel)
                    {
                        try
                        {
                            getThreeDeeSurfaces = true;

                            ThreeDeeSurfacesResponseMessage threeDeeSurfacesResponseMessage = ioppWebApi.RequestThreeDeeSurfaces(patientId, cancellationToken).Result;

                            cancellationToken.ThrowIfCancellationRequested();

                            knownThreeDeeSurfaceIds = threeDeeSurfacesResponseMessage.scans.Select(scan => scan.id).ToList();
                        }
                        catch (Exception ex)
                        {
                            MainClass.Logger.LogWarning($"Error retrieving DTX Studio 3D Surfaces: {ex.Message}");
                            MainClass.Logger.LogWarning(ex);
                            getThreeDeeSurfaces = false;
                        }
                    }

                    // Acquire is called only after every baseline is taken, so items that existed
                    // before it are already in the known lists.
                    ioppWebApi.Acquire(patientId).Wait(cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    SendAgentMessage(MessageBroker.Initialized);
                    SendAgentMessage(MessageBroker.Armed);

                    bool singleImageReceived = false;
                    // At most one of CT scans and 3D surfaces is polled, depending on category,
                    // followed by plain images; each uses a fresh listing. The single-acquisition
                    // check before the image listing stops the run once the first section has
                    // produced an item.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        Thread.Sleep(100);

                        if (getCtData)
                        {
                            CTDataResponseMessage ctDataResponseMessage = ioppWebApi.RequestCTData(patientId, cancellationToken).Result;

                            cancellationToken.ThrowIfCancellationRequested();

                            foreach (var ctData in ctDataResponseMessage.scans)
                            {
                                if (cancellationToken.IsCancellationRequested) break;

                                string ctDataId = ctData.id;
                                if (knownCtDataIds.Contains(ctDataId)) continue;
                                // Validate Preview URL is valid
                                if (!Uri.TryCreate(ctData.previewURL, UriKind.Absolute, out Uri _)) continue;

                                // An entry is recorded only after its preview URL passes the
                                // check, so an entry whose URL is not yet absolute is looked at
                                // again on the next cycle.
                                knownCtDataIds.Add(ctDataId);
                                SendAgentMessage(MessageBroker.Triggered);
                                
                                //Download Preview and send back to OpalDesktop
                                Image image = ioppWebApi.GetImage(ctData.previewURL, cancellationToken).Result;

                                // A scan is sent as its preview image with an empty BridgeKey, so
                                // OpenDtxStudioImage later takes its update-patient branch instead
                                // of ViewImage.
                                SoftwareBridgeDeviceAttributes deviceAttributes = new SoftwareBridgeDeviceAttributes
                                {
                                    BridgeTeeth = ctData.toothNumbers,
                                    BridgeKey = string.Empty,
                                    PerformAutoRotate = false
                                };
                                SendAgentMessage(MessageBroker.ImageReady, deviceAttributes);
                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                if (parameters.IsSingleAcquisition)
                                {
                                    singleImageReceived = true;
                                    break;
                                }
                            }
                        }

                        if (getThreeDeeSurfaces)
                        {
                            ThreeDeeSurfacesResponseMessage threeDeeSurfacesResponseMessage = ioppWebApi.RequestThreeDeeSurfaces(patientId, cancellationToken).Result;

                            cancellationToken.ThrowIfCancellationRequested();

                            foreach (var threeDeeSurface in threeDeeSurfacesResponseMessage.scans)
                            {
                                if (cancellationToken.IsCancellationRequested) break;

                                string threeDeeSurfaceId = threeDeeSurface.id;
                                if (knownThreeDeeSurfaceIds.Contains(threeDeeSurfaceId)) continue;
                                // Validate Preview URL is valid
                                if (!Uri.TryCreate(threeDeeSurface.previewURL, UriKind.Absolute, out Uri _)) continue;

                                // As with CT scans, a surface is recorded only once its preview
                                // URL is absolute, and it is sent as its preview with an empty
                                // BridgeKey.
                                knownThreeDeeSurfaceIds.Add(threeDeeSurfaceId);
                                SendAgentMessage(MessageBroker.Triggered);

                                //Download Preview and send back to OpalDesktop
                                Image image = ioppWebApi.GetImage(threeDeeSurface.previewURL, cancellationToken).Result;
                                SoftwareBridgeDeviceAttributes deviceAttributes = new SoftwareBridgeDeviceAttributes
                                {
                                    BridgeTeeth = threeDeeSurface.toothNumbers,
                                    BridgeKey = string.Empty,
                                    PerformAutoRotate = false
                                };
                                SendAgentMessage(MessageBroker.ImageReady, deviceAttributes);
                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                if (parameters.IsSingleAcquisition)
                                {
                                    singleImageReceived = true;
                                    break;
                                }
                            }
                        }

                        if (parameters.IsSingleAcquisition && singleImageReceived) break;

                        // The image list is fetched again each cycle, and only new IDs with an
                        // absolute URL are downloaded.
                        imageResponseMessage = ioppWebApi.RequestImages(patientId, cancellationToken).Result;

                        cancellationToken.ThrowIfCancellationRequested();

                        foreach (var image in imageResponseMessage.images)
                        {
                            if (cancellationToken.IsCancellationRequested) break;

                            string imageId = image.id;
                            if (knownImageIds.Contains(imageId)) continue;
                            // Validate URL is valid
                            if (!Uri.TryCreate(image.URL, UriKind.Absolute, out Uri _)) continue;

                            knownImageIds.Add(imageId);
                            SendAgentMessage(MessageBroker.Triggered);

                            //Download Image and send back to OpalDesktop
                            Image imageContent = ioppWebApi.GetImage(image.URL, cancellationToken).Result;

                            // Plain images keep their ID as BridgeKey, which OpenDtxStudioImage
                            // passes to ViewImage.
                            SoftwareBridgeDeviceAttributes deviceAttributes = new SoftwareBridgeDeviceAttributes
                            {
                                BridgeTeeth = image.toothNumbers,
                                BridgeKey = imageId.ToString(CultureInfo.InvariantCulture),
                                PerformAutoRotate = false
                            };
                            SendAgentMessage(MessageBroker.ImageReady, deviceAttributes);
                            SendImageAndThumbnail(imageContent, parameters.Category, parameters.Name);

                            if (parameters.IsSingleAcquisition)
                            {
                                singleImageReceived = true;
                                break;
                            }
                        }

                        if (parameters.IsSingleAcquisition && singleImageReceived) break;
                    }
                }
            }
            catch (AggregateException ex)
            {
                // Result wraps failures in AggregateException, and its base exception is rethrown
                // unless it is a cancellation. A cancellation is swallowed here and turned back
                // into one by the check below when the token is set.
                var inner = ex.GetBaseException();
                if (!(inner is OperationCanceledException)) throw inner;
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A non-empty BridgeKey opens that image for the patient. An empty one, as stored for CT
        /// scans and surfaces, only sends the patient record, with false as UpdatePatient's second
        /// argument where acquisition passes true.
        /// </summary>
        private void OpenDtxStudioImage(OpenImage openImage)
        {
            using (OPPWebAPIClient ioppWebApi = new OPPWebAPIClient())
            {
                ioppWebApi.Connect().Wait();

                if (!string.IsNullOrEmpty(openImage.BridgeKey))
                {
                    ioppWebApi.ViewImage(openImage.PreferredPatientId, openImage.BridgeKey).Wait();
                }
                else
                {
                    // Select or Create user
                    string patientId = openImage.PreferredPatientId;

                    DTXPatient patient = new DTXPatient
                    {
                        id = patientId,
                        birthdate = openImage.DateOfBirth == null ? string.Empty : openImage.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd"),
                        firstName = openImage.FirstName,
                        lastName = openImage.LastName,
                        gender = openImage.Gender
                    };

                    ioppWebApi.UpdatePatient(patient, false).Wait();
                }
            }

            // ImageOpened is sent after the client is disposed, whichever branch ran.
            SendAgentMessage(MessageBroker.ImageOpened);
        }

        /// <summary>
        /// Unlike the other acquire methods, this one keeps no known-ID list: it waits for the
        /// session to return images and processes that one list.
        /// </summary>
        private void AcquireShadewaveSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ShadewaveContracts.CreateSessionResponse createSessionResponse = ShadewaveWrapper.CreateSession(parameters.PreferredPatientId, parameters.FirstName, parameters.LastName, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // Error code "1" from session creation aborts the acquisition before anything is
            // opened or announced.
            if (createSessionResponse.ErrorCode == "1") { throw new Exception("Shadewave software creating session failed"); }

            // The session URL is opened in a browser at a fixed macOS application path.
            Process.Start("/Applications/Google Chrome.app/Contents/MacOS/Google Chrome", createSessionResponse.Data.Url);  // Specifying an app will bring it to the front

            SendAgentMessage(MessageBroker.Initialized);
            SendAgentMessage(MessageBroker.Armed);

            ShadewaveContracts.GetImagesResponse getImagesResponse;
            // The do-while calls GetImages at least once and repeats while the code is "1" and the
            // token is not cancelled.
            do
            {
                getImagesResponse = ShadewaveWrapper.GetImages(createSessionResponse.Data.Token, cancellationToken);
            } while (!cancellationToken.IsCancellationRequested && getImagesResponse.ErrorCode == "1");

            // Code "3" requests cancellation through CancelAcquisitionTask, and the check below
            // then ends the method once the token is cancelled.
            if (getImagesResponse.ErrorCode == "3")
            {
                CancelAcquisitionTask();
            }

            cancellationToken.ThrowIfCancellationRequested();

            for(short index = 0; index < getImagesResponse.Data.ImageList.Length; index++)
            {
                string fileURL = getImagesResponse.Data.ImageList[index].Url;
                string caseURL = getImagesResponse.Data.ImageList[index].CaseUrl;
                char[] delimeters = { '/' };
                var words = caseURL.Split(delimeters);
                string shadewaveId = words[4];

                SoftwareBridgeDeviceAttributes newDeviceAttributes = new SoftwareBridgeDeviceAttributes();
                newDeviceAttributes.BridgeTeeth = new int[] { };
                newDeviceAttributes.BridgeKey = shadewaveId;
                newDeviceAttributes.PerformAutoRotate = false;

                byte[] imageContent;
                // Each image is downloaded synchronously with WebClient, then decoded with
                // ImageSharp before ImageReady is sent.
                using (WebClient client = new WebClient())
                {
                    imageContent = client.DownloadData(fileURL);
                }

                Image image = Image.Load(imageContent);

                SendAgentMessage(MessageBroker.ImageReady, newDeviceAttributes);
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                // A single acquisition sends only the first listed image; otherwise cancellation
                // is checked after each image.
                if (parameters.IsSingleAcquisition)
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private void OpenShadewaveImage(OpenImage openImage)
        {
            // Rebuilds the case page from the configured base URL and the stored BridgeKey.
            // Escaping keeps the key a single path segment, so a b becomes a%20b, and a null key
            // gives an empty segment.
            string caseDetailsURL = $"{AgentSettings.ShadewaveURL}/case/{Uri.EscapeDataString(openImage.BridgeKey ?? string.Empty)}";

            Process.Start("/Applications/Google Chrome.app/Contents/MacOS/Google Chrome", caseDetailsURL);
        }
        #endregion
    }
}
