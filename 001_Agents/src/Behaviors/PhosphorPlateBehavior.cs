/*
 * Acquires phosphor plate scans by launching a bundled scanner app and watching its output folder.
 * The task makes sure a PSPIX2 folder under the user's Documents exists, starts MAP2M.APP with the
 * patient's name, and then every 100 ms looks for .nfo files whose matching .tif is present. Each
 * such .nfo is read as INI data that supplies the sensor attributes and the path of the File8
 * image. That image is rotated and sent, then deleted along with the .nfo and any File16 image.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Agent.Common.Models;
using Foundation;
using IniParser;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Behaviors
{
    public class PhosphorPlateBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "SoProPsPix":
                    RunAcquisitionTask(AcquirePsPix);
                    break;
                default:
                    Error(
                        $"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        private void AcquirePsPix(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var psPixPath = $"/Users/{Environment.UserName}/Documents/PSPIX2";
            if (!Directory.Exists(psPixPath))
            {
                Directory.CreateDirectory(psPixPath);
            }

            var psPixScannerPath = Path.Combine(NSBundle.MainBundle.ResourcePath, "MAP2M.APP");
            // Quotes and backslashes are removed so the name cannot break out of the quoted
            // /patient argument; for example O"Brien becomes OBrien.
            var patientName = $"{parameters.FirstName} {parameters.LastName}"
                .Replace("\"", string.Empty)
                .Replace("\\", string.Empty);
            var psPixPatientInfo = $"/patient \"{patientName}\"";
            var process = Process.Start(new ProcessStartInfo("open", $"-a \"{psPixScannerPath}\" -n --args {psPixPatientInfo}")
            {
                UseShellExecute = false
            });

            if (process == null)
            {
                throw new Exception("No sensors are connected.");
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                var anyAcquisitions = false;

                var infoFiles = Directory.GetFiles(psPixPath, "*.nfo");
                foreach (var infoFilePath in infoFiles)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // An .nfo without its .tif beside it is left in place for a later pass.
                    if (!File.Exists(Path.ChangeExtension(infoFilePath, ".tif")))
                    {
                        continue;
                    }

                    var parser = new FileIniDataParser();
                    Thread.Sleep(250);
                    var data = default(IniParser.Model.IniData);
                    try
                    {
                        data = parser.ReadFile(infoFilePath);
                    }
                    catch (Exception)
                    {
                        // The .nfo is not deleted here, so it is parsed again on the next pass.
                        MainClass.Logger.LogWarning($"Couldn't parse PSPIX data. {infoFilePath}");
                        continue;
                    }

                    SendAgentMessage("Triggered");
                    // PixelWidth is parsed with the invariant culture, so "0.05" reads as 0.05
                    // even where the system uses a comma as decimal separator.
                    var attributes = new Models.PsPixDeviceAttributes
                    {
                        SerialNumber = data["SENSOR"]["Serial"],
                        Size = data["SENSOR"]["Size"],
                        Resolution = data["ACQUISITION"]["Resolution"],
                        PixelSpacing = double.Parse(data["ACQUISITION"]["PixelWidth"], CultureInfo.InvariantCulture)
                    };

                    // The image path comes from the File8 key of the .nfo, not from the .tif name
                    // checked above.
                    var bitmap = SixLabors.ImageSharp.Image.Load(data["ACQUISITION"]["File8"]);
                    // Rotated by 270 degrees in place before it is sent.
                    bitmap.Mutate(x => x.Rotate(RotateMode.Rotate270));
                    SendAgentMessage("ImageReady", attributes);

                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);

                    File.Delete(infoFilePath);
                    File.Delete(data["ACQUISITION"]["File8"]);
                    // File16 is removed only if it exists; the .nfo and File8 image are deleted
                    // unconditionally.
                    if (File.Exists(data["ACQUISITION"]["File16"]))
                    {
                        File.Delete(data["ACQUISITION"]["File16"]);
                    }

                    anyAcquisitions = true;

                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }

                // Stops polling once one scan has been sent in single-acquisition mode.
                if (parameters.IsSingleAcquisition & anyAcquisitions)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            // Turns a cancellation seen by the loop into an OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
