/*
 * Serves a client connection over an offline sync database kept under SyncPath. It answers named
 * agent messages by listing patients, exams and images from that database, streaming image and
 * thumbnail files, and deleting exams, images and patients once they are synced or hidden.
 * OnMessage hands each message name to one handler. Database access goes through DataStore, and
 * PerformOfflineExamCheck is the only method here that points it at the sync database file;
 * OnClose clears the pooled connections. Image files are found by joining SyncPath with the
 * relative paths stored on each image record.
 */
using BitFactory.Logging;
using Agent.Common.Models;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    public class SyncBehavior : LoggedBehavior
    {
        /// <summary>
        /// Root directory of the sync data. The database file sits in it, image and thumbnail paths
        /// stored in the database are relative to it, and offline.json is kept in its parent
        /// directory.
        /// </summary>
        public string SyncPath { get; set; }
        /// <summary>
        /// Target folder for copies of images removed through HideProcedure;
        /// CopyOfflineImageToRecovery creates it when it is missing.
        /// </summary>
        public string RecoveryPath { get; set; }

        /// <summary>
        /// Routes each agent message by name, and names not listed are ignored. ProcedureSynced and
        /// HideProcedure both delete an exam by ID, but only HideProcedure first copies its images
        /// into RecoveryPath.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "OfflineInfo":
                    StoreOfflineInfo(MessageBroker.Deserialize<OfflineInfo>(agentMessage.Data));
                    break;
                case "CheckForOfflineExams":
                    PerformOfflineExamCheck();
                    break;
                case "ListOfflinePatients":
                    SendOfflinePatients();
                    break;
                case "ListOfflineExams":
                    SendOfflineExams(MessageBroker.Deserialize<OfflinePatient>(agentMessage.Data));
                    break;
                case "ListOfflineImages":
                    SendOfflineImages(MessageBroker.Deserialize<OfflineExam>(agentMessage.Data));
                    break;
                case "ProcedureSynced":
                    HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), false);
                    break;
                case "HideProcedure":
                    HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), true);
                    break;
            }
        }

        /// <summary>
        /// Clear all pooled connections before closing the behavior.
        /// </summary>
        /// <param name="e">CloseEventArgs.</param>
        protected override void OnClose(CloseEventArgs e)
        {
            DataStore.ClearConnectionPools();
            base.OnClose(e);
        }

        /// <summary>
        /// Saves the offline settings to offline.json, writing only when country code, tooth
        /// notation or time zone differ from what is stored. A missing or unreadable file is logged
        /// and leaves oldOfflineInfo at its defaults, so the incoming info is compared against a
        /// fresh OfflineInfo. For example, a first run with a non-default time zone writes the
        /// file, while incoming info equal to the defaults writes nothing.
        /// </summary>
        private void StoreOfflineInfo(OfflineInfo offlineInfo)
        {
            // Directory.GetParent puts the file one level above the sync folder, e.g. a SyncPath
            // of C:\Data\Sync gives C:\Data\offline.json.
            var offlineInfoFile = Path.Combine(Directory.GetParent(SyncPath).FullName, "offline.json");
            string fileContent;
            var oldOfflineInfo = new OfflineInfo();

            // Check if info is stored and if it's valid
            try
            {
                fileContent = File.ReadAllText(offlineInfoFile);
                oldOfflineInfo = MessageBroker.Deserialize<OfflineInfo>(fileContent);
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogWarning($"Error deserializing the offline info: {ex.Message}");
            }

            // Check if info has changed
            if (offlineInfo.CountryCode != oldOfflineInfo.CountryCode ||
               offlineInfo.ToothNotation != oldOfflineInfo.ToothNotation ||
               offlineInfo.Timezone != oldOfflineInfo.Timezone)
            {
                // A failed write is only logged, so the sender gets no error and the next
                // OfflineInfo message compares against whatever is still on disk.
                try
                {
                    fileContent = MessageBroker.Serialize(offlineInfo);
                    File.WriteAllText(offlineInfoFile, fileContent, System.Text.Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogWarning($"Error writing offline info: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Points DataStore at the sync database and sends OfflineExamsAreAvailable when it holds
        /// any exam; nothing is sent when there are none. The listing and deleting handlers query
        /// DataStore without setting a connection themselves.
        /// </summary>
        private void PerformOfflineExamCheck()
        {
            var syncDatabasePath = Path.Combine(SyncPath, "GalneZo.vdb6");

            if (File.Exists(syncDatabasePath))
            {
                // Uses a pooled connection in single-process read/write mode; these pools are
                // released in OnClose.
                DataStore.SetConnectionString($"Data Source={syncDatabasePath};Pooling=true;Open Mode=SingleProcessReadWrite", DataProvider.VistaDB);
                if (Exam.DoExamsExist())
                {
                    SendAgentMessage("OfflineExamsAreAvailable");
                }
            }
            else
            {
                // A missing database file is logged as an error and no message goes back to the
                // client.
                MessageBroker.Logger.LogError("Sync database path isn't configured!");
            }
        }

        /// <summary>
        /// Builds one OfflinePatient for each patient that has exams, reading row columns by name.
        /// A second pass fills each image count with a separate query per patient, and then the
        /// whole array goes out in one message.
        /// </summary>
        private void SendOfflinePatients()
        {
            var syncPatients = Exam.GetPatientsWithExams().ToArray();
            var patients = new OfflinePatient[syncPatients.Length];

            for (int patientCount = 0; patientCount < patients.Length; patientCount++)
            {
                patients[patientCount] = new OfflinePatient()
                {
                    PatientId = (long)syncPatients[patientCount]["PatientID"],
                    FirstName = (string)syncPatients[patientCount]["FirstName"],
                    LastName = (string)syncPatients[patientCount]["LastName"],
                };
                // DateOfBirth may be absent, so it is read as a nullable with null as the fallback
                // before it is converted to epoch milliseconds.
                var dateOfBirth = syncPatients[patientCount].GetColumnData<DateTime?>("DateOfBirth", null);
                patients[patientCount].DateOfBirth = dateOfBirth.ToEpochMilliseconds();
            }

            foreach (var patient in patients)
            {
                patient.OfflineImageCount = ExamImage.GetImagesCountByPatientId(patient.PatientId);
            }

            SendAgentMessage("ListOfflinePatients", patients);
        }

        /// <summary>
        /// Loads each exam of the requested patient as an Exam object and converts it for the
        /// client. Category and template enums become strings, the exam date becomes epoch
        /// milliseconds, and the image count covers only images not marked deleted.
        /// </summary>
        private void SendOfflineExams(OfflinePatient patient)
        {
            var examIds = Exam.GetExamsByPatientId(patient.PatientId).ToArray();
            var offlineExams = new OfflineExam[examIds.Length];

            for (int count = 0; count < examIds.Length; count++)
            {
                var exam = new Exam(examIds[count]);
                offlineExams[count] = new OfflineExam()
                {
                    ExamId = exam.ExamId,
                    Category = exam.ExamCategory.ToString(),
                    ProcedureCode = exam.ProcedureCode,
                    Template = exam.Template.ToString(),
                    Name = exam.Name,
                    ExamDate = exam.ExamDate.ToEpochMilliseconds(),
                    OfflineImageCount = ExamImage.GetNonDeletedExamImageCountForExam(exam.ExamId),
                };
            }

            SendAgentMessage("ListOfflineExams", offlineExams);
        }

        /// <summary>
        /// For each image of the exam, sends ImageReady with its metadata, then the image bytes,
        /// then the thumbnail bytes, so the client pairs two binary frames with each ImageReady. An
        /// exception is logged and skips that image, and the loop goes on. AcquisitionComplete
        /// follows the loop even when images failed or the exam has none.
        /// </summary>
        private void SendOfflineImages(OfflineExam exam)
        {
            var offlineImages = GetOfflineImages(exam.ExamId);

            foreach (var image in offlineImages)
            {
                try
                {
                    var imagePath = SyncPath + Path.DirectorySeparatorChar + image.ImagePath;
                    var thumbnailPath = SyncPath + Path.DirectorySeparatorChar + image.ThumbnailPath;

                    // Don't read dicom bytes, instead stream directly from the disk for agent clients that support it
                    if (image.ImageFormat == Format.Dcm.ToString() || image.ImageFormat == Format.Zip.ToString())
                    {
                        // The thumbnail is read before ImageReady so that a missing thumbnail
                        // throws before anything is sent for this image.
                        var thumbnail = File.ReadAllBytes(thumbnailPath);

                        SendAgentMessage("ImageReady", image);
                        // The DICOM or zip file is sent in blocks sized by
                        // AcquisitionBehavior.OversizeVolumeLimit instead of being read whole into
                        // memory.
                        SendInBlocks(imagePath, AcquisitionBehavior.OversizeVolumeLimit);

                        // This is the thumbnail
                        Send(thumbnail);
                    }
                    else
                    {
                        // Both files are read before ImageReady, so a read failure logs the error
                        // and sends nothing for this image.
                        var image3d = File.ReadAllBytes(imagePath);

                        // Ply and Stl files are stored compressed, so they are decompressed before
                        // sending; other formats go out as stored.
                        if (image.ImageFormat == Format.Ply.ToString() || image.ImageFormat == Format.Stl.ToString())
                        {
                            image3d = Utility.DecompressBytes(image3d);
                        }

                        var thumbnail = File.ReadAllBytes(thumbnailPath);

                        SendAgentMessage("ImageReady", image);
                        Send(image3d);
                        Send(thumbnail);
                    }
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogError(string.Format("An error occurred loading sync image: {0}", image.ImageId), ex);
                }
            }

            SendAgentMessage("AcquisitionComplete");
        }

        /// <summary>
        /// Deletes one exam and its images, copying the images to RecoveryPath first when asked. If
        /// the patient then has no images left, it also deletes the patient's remaining exams,
        /// audits and patient record. For example, if the other exam of a patient still has images,
        /// only this exam goes; if it has none, that exam and the patient record are deleted too.
        /// </summary>
        private void HideOfflineExam(long examId, bool moveToRecovery)
        {
            // Grab the patient before we destroy anything
            var patientId = Exam.GetPatientIdForExam(examId);

            // Delete the images for the proceedure
            HideOfflineExamImages(examId, moveToRecovery);

            // Delete the exam
            Exam.DeleteExam(examId);

            // Keep the patient while images are left in the repo
            if (ExamImage.GetImagesCountByPatientId(patientId) != 0)
            {
                return;
            }

            // Otherwise remove all the exams and images and whatnot
            var examIds = Exam.GetExamsByPatientId(patientId).ToArray();

            // Remaining exams are removed without recovery copies, since the image count just
            // checked is zero.
            foreach (var macExamId in examIds)
            {
                HideOfflineExamImages(macExamId, false);
                Exam.DeleteExam(macExamId);
            }

            // Audits are removed before the patient record, which is deleted last.
            Audit.DeleteAuditsForPatient(patientId);
            Patient.DeletePatient(patientId);
        }

        /// <summary>
        /// For each image of the exam, copies it to recovery when asked, then deletes its image and
        /// thumbnail files, its custom filter level, its volume workups and finally its database
        /// record. An exception skips the remaining steps for that image only and leaves its record
        /// in place, and the loop moves to the next image.
        /// </summary>
        private void HideOfflineExamImages(long examId, bool moveToRecovery)
        {
            var imageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();

            foreach (var imageId in imageIds)
            {
                try
                {
                    var examImage = new ExamImage(imageId);
                    var imagePath = SyncPath + Path.DirectorySeparatorChar + examImage.ImagePath;
                    var thumbnailPath = SyncPath + Path.DirectorySeparatorChar + examImage.ThumbnailPath;

                    if (moveToRecovery)
                    {
                        // The copy is made before the files are deleted; if it throws, the catch
                        // below leaves the files and the record untouched.
                        CopyOfflineImageToRecovery(
                            examImage.AcquisitionDate.ToEpochMilliseconds(),
                            examImage.ImageFormat.ToString(),
                            imagePath);
                    }

                    File.Delete(imagePath);
                    File.Delete(thumbnailPath);

                    // Dependent rows are deleted before the ExamImage row they refer to.
                    if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out long examImageCustomFilterLevelId))
                    {
                        ExamImageCustomFilterLevel.DeleteExamImageCustomFilterLevel(examImageCustomFilterLevelId);
                    }

                    var volumeWorkupIds = VolumeWorkup.GetVolumeWorkupsByExamImageId(imageId);

                    foreach (var volumeWorkupId in volumeWorkupIds)
                    {
                        VolumeWorkup.DeleteVolumeWorkup(volumeWorkupId);
                    }

                    ExamImage.DeleteExamImage(imageId);
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogError(string.Format("An error occurred removing image: {0}", imageId), ex);
                }
            }
        }

        /// <summary>
        /// Names the recovery file after the acquisition time in epoch milliseconds, with an
        /// extension chosen by format, e.g. 123456 with Png gives RecoveryPath\123456.png.
        /// </summary>
        private void CopyOfflineImageToRecovery(long acquisitionDate, string imageFormat, string imagePath)
        {
            if (!Directory.Exists(RecoveryPath))
            {
                MessageBroker.Logger.LogWarning("Image recovery path does not exist! Attempting to create.");
                Directory.CreateDirectory(RecoveryPath);
            }

            var imageName = acquisitionDate.ToString(CultureInfo.InvariantCulture);
            var destinationPath = Path.Combine(RecoveryPath, imageName);

            switch (imageFormat)
            {
                case "Png":
                    destinationPath = Path.ChangeExtension(destinationPath, "png");
                    break;
                case "Jpeg":
                    destinationPath = Path.ChangeExtension(destinationPath, "jpg");
                    break;
                case "Ply":
                    destinationPath = Path.ChangeExtension(destinationPath, "ply");
                    break;
                case "Stl":
                    destinationPath = Path.ChangeExtension(destinationPath, "stl");
                    break;
                case "Dcm":
                    destinationPath = Path.ChangeExtension(destinationPath, "dcm");
                    break;
                case "Zip":
                    destinationPath = Path.ChangeExtension(destinationPath, "zip");
                    break;
                default:
                    // An unlisted format throws; when called from HideOfflineExamImages this keeps
                    // the image's files and record.
                    throw new Exception("Invalid format passed.");
            }

            // Image contents are compressed
            if (imageFormat == "Ply" || imageFormat == "Stl")
            {
                // Ply and Stl are decompressed so the recovery copy holds the plain file;
                // WriteAllBytes overwrites any file of the same name.
                var imageContents = File.ReadAllBytes(imagePath);
                imageContents = Utility.DecompressBytes(imageContents);

                File.WriteAllBytes(destinationPath, imageContents);
            }
            else // Image is not compressed
            {
                // File.Copy without overwrite throws if the destination exists, for example when
                // two images share an acquisition time, and the image is then kept.
                File.Copy(imagePath, destinationPath);
            }

            MessageBroker.Logger.LogInfo($"Recovery image copied: {destinationPath}");
        }

        /// <summary>
        /// Maps each image record of the exam to an OfflineImage, turning enum fields into strings
        /// and the acquisition date into epoch milliseconds. CustomFilterLevel is set only when a
        /// custom filter level row exists and otherwise keeps its default.
        /// </summary>
        private OfflineImage[] GetOfflineImages(long examId)
        {
            var imageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
            var offlineImages = new OfflineImage[imageIds.Length];

            for (int count = 0; count < imageIds.Length; count++)
            {
                var examImage = new ExamImage(imageIds[count]);
                offlineImages[count] = new OfflineImage()
                {
                    ImageId = examImage.ExamImageId,
                    Category = examImage.ImageCategory.ToString(),
                    AcquisitionDevice = examImage.AcquisitionDevice.ToString(),
                    Rotation = examImage.Rotation.ToString(),
                    ImageFormat = examImage.ImageFormat.ToString(),
                    ThumbnailFormat = examImage.ThumbnailFormat.ToString(),
                    Filter = examImage.Filter.ToString(),
                    AcquisitionDate = examImage.AcquisitionDate.ToEpochMilliseconds(),
                    ToothNumbers = examImage.ToothNumbers,
                    AcquisitionDeviceAttributes = examImage.AcquisitionDeviceAttributes,
                    ImagePath = examImage.ImagePath,
                    ThumbnailPath = examImage.ThumbnailPath,
                    TemplateIndex = examImage.TemplateIndex,
                    IsGrayscale = examImage.IsGrayscale,
                    IsFlipped = examImage.IsFlipped,
                    IsMirrored = examImage.IsMirrored,
                    AdditionalRotation = examImage.AdditionalRotation,
                    IsInverted = examImage.IsInverted,
                    Gamma = examImage.Gamma,
                    Contrast = examImage.Contrast,
                    BlackLevel = examImage.BlackLevel,
                    WhiteLevel = examImage.WhiteLevel,
                    Annotations = examImage.Annotations,
                    CalibrationLine = examImage.CalibrationLine,
                    CalibrationValue = examImage.CalibrationValue,
                    CalibratedPixelSize = examImage.CalibratedPixelSize,
                    Measurements = examImage.Measurements,
                    IsHidden = examImage.IsHidden,
                    IsDeleted = examImage.IsDeleted,
                };

                // Get any custom filter adjustments
                if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageIds[count], out long examImageCustomFilterLevelId))
                {
                    var examImageCustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId);
                    offlineImages[count].CustomFilterLevel = examImageCustomFilterLevel.FilterLevel;
                }
            }

            return offlineImages;
        }
    }
}
