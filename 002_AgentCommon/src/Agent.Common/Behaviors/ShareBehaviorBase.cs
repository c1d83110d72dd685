/*
 * Handles "ListDevices" and "ShareImage" messages and ignores any other message name. Listing
 * devices and the final sharing step are left to subclasses. For a share, the image is fetched
 * into SharePath and unzipped unless it is a .dcm, patient fields are overwritten in each DICOM
 * file, and then ShareImage is called. RetrieveVolume stores VolumeDirectory and VolumePaths on
 * the ShareImage object, and rehydration, sharing and cleanup all read them, so they must run in
 * that order. The fetched files and any extracted directory are deleted whether or not the steps
 * succeed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Agent.Common.Models;
using FellowOakDicom;
using GalneZo.Common;

namespace Agent.Common.Behaviors
{
    public abstract class ShareBehaviorBase : LoggedBehavior
    {
        public string SharePath { get; set; }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "ListDevices":
                    SendDeviceList();
                    break;
                case "ShareImage":
                    // Exceptions from the share pipeline are not caught here.
                    PrepareAndShareImage(MessageBroker.Deserialize<ShareImage>(agentMessage.Data));
                    break;
            }
        }

        protected abstract void SendDeviceList();

        private void PrepareAndShareImage(ShareImage shareImage)
        {
            // Runs before the try, so a failure to create SharePath skips the cleanup in finally.
            if (!Directory.Exists(SharePath))
            {
                MessageBroker.Logger.LogWarning("Share path does not exist! Attempting to create.");
                Directory.CreateDirectory(SharePath);
            }
            
            try
            {
                RetrieveVolume(shareImage);
                RehydrateVolume(shareImage);
                ShareImage(shareImage);
            }
            finally
            {
                // Remove the image.
                foreach (var path in shareImage.VolumePaths)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }

                // Remove the volume.
                if (Directory.Exists(shareImage.VolumeDirectory))
                    Directory.Delete(shareImage.VolumeDirectory, true);
            }
        }

        private void RetrieveVolume(ShareImage shareImage)
        {
            // Right now the system only supports retrieving single volumes.
            shareImage.VolumeDirectory = string.Empty;
            shareImage.VolumePaths = Array.Empty<string>();

            var fileName = Path.GetFileName(shareImage.ImagePath);
            var fileTarget = Path.Combine(SharePath, fileName);

            try
            {
                // A copy in CacheBehavior.CachePath with the same file name is used first and
                // overwrites any existing target. Only when there is none is the URL downloaded
                // into memory and written out.
                var fileEntry = Path.Combine(CacheBehavior.CachePath, fileName);
                if (File.Exists(fileEntry))
                {
                    File.Copy(fileEntry, fileTarget, true);
                }
                else
                {
                    byte[] data;
                    using (var client = new WebClient())
                    {
                        data = client.DownloadData(shareImage.URL);
                    }

                    File.WriteAllBytes(fileTarget, data);
                }
            }
            catch (Exception e)
            {
                throw new Exception("An error occurred while retrieving the volume", e);
            }

            // It's just a DICOM and doesn't need to be unzipped.
            if (Path.GetExtension(fileTarget) == ".dcm")
            {
                shareImage.VolumeDirectory = string.Empty;
                shareImage.VolumePaths = new[] { fileTarget };
                return;
            }
            
            // The extraction folder is named after the image file without its extension, for
            // example "study.zip" extracts into SharePath/study.
            var directoryTarget = Path.Combine(SharePath, Path.GetFileNameWithoutExtension(shareImage.ImagePath) ?? throw new InvalidOperationException("Shared ImagePath Invalid!"));
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(fileTarget))
                {
                    archive.ExtractToDirectory(directoryTarget);
                }

                // The archive is deleted after extraction, leaving only the extracted files.
                File.Delete(fileTarget);
            }
            catch (Exception e)
            {
                throw new Exception("An error occurred while unzipping the volume", e);
            }
            
            shareImage.VolumeDirectory = directoryTarget;
            // Only top-level .dcm files are rehydrated and shared. Cleanup still removes the whole
            // directory recursively.
            shareImage.VolumePaths = Directory.GetFiles(directoryTarget, "*.dcm", SearchOption.TopDirectoryOnly);
        }

        private void RehydrateVolume(ShareImage shareImage)
        {
            try
            {
                foreach (var volumePath in shareImage.VolumePaths)
                {
                    // ReadAll loads the whole file into memory before it is saved back over the
                    // same path.
                    var dicom = DicomFile.Open(volumePath, FileReadOption.ReadAll);

                    dicom.Dataset.AddOrUpdate(DicomTag.PatientID,shareImage.PreferredPatientId);
                    // Uses the DICOM person-name form LastName^FirstName.
                    dicom.Dataset.AddOrUpdate(DicomTag.PatientName,$"{shareImage.LastName}^{shareImage.FirstName}");

                    // The birth date is written only when supplied, converted from epoch
                    // milliseconds. Otherwise the file's existing value is kept.
                    if (shareImage.DateOfBirth != null)
                        dicom.Dataset.AddOrUpdate(DicomTag.PatientBirthDate, shareImage.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds());

                    dicom.Dataset.AddOrUpdate(DicomTag.PatientSex, shareImage.PatientSex);

                    dicom.Save(volumePath);
                }
            }
            catch (Exception e)
            {
                throw new Exception("An error occurred while re-hydrating patient information!", e);
            }
        }

        protected abstract void ShareImage(ShareImage shareImage);
    }
}
