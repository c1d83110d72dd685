/*
 * Runs recovery as one acquisition task. Files in RecoveryPath are taken in ordinal name order,
 * and each is sent as a model, a volume or a flat image according to its extension. Each send is
 * preceded by an ImageReady message with empty device attributes. A file is deleted only after its
 * send returns, so an exception leaves it and every later file in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// The /ImageRecovery endpoint: sends every image that the offline sync left in the recovery folder
    /// through the acquisition stream, then removes it.
    /// </summary>
    public class ImageRecoveryBehavior : AcquisitionBehavior
    {
        public string RecoveryPath { get; set; }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            RunAcquisitionTask(RecoverImages);
        }

        private void RecoverImages(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            // A missing folder yields no files, so nothing is sent; ordinal order puts "B.png"
            // before "a.png".
            var files = Directory.Exists(RecoveryPath) ? Directory.GetFiles(RecoveryPath).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
            foreach (var file in files)
            {
                // Checked between files, so a cancelled run stops before the next file and leaves
                // it for a later run.
                cancellationToken.ThrowIfCancellationRequested();
                // Lower-cased so that "SCAN.PLY" is routed the same way as "scan.ply".
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".ply" || extension == ".stl")
                {
                    SendAgentMessage("ImageReady", new DeviceAttributes());
                    SendModelAndThumbnail(File.ReadAllBytes(file));
                }
                else if (extension == ".dcm" || extension == ".zip")
                {
                    SendAgentMessage("ImageReady", new DeviceAttributes());
                    SendVolumeAndThumbnail(new[] { file });
                }
                else
                {
                    var images = SanitizeImageHandler(File.ReadAllBytes(file), parameters.Category, DeviceNames.Recovery);
                    SendAgentMessage("ImageReady", new DeviceAttributes());
                    SendImageAndThumbnail(images[0], images[1]);
                }

                File.Delete(file);
            }
        }
    }
}
