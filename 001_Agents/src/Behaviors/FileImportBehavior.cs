/*
 * Lets a user pick one file from disk and sends it as a single acquisition. BeginAcquisition
 * accepts only the "FileImport" device and runs AcquireFileImport as the acquisition task. That
 * task reports Initialized and Armed, shows the picker on the main thread, then reports Triggered
 * and ImageReady before sending the payload. The caller's category decides which extensions the
 * picker allows and whether the file is sent as a 3D model or loaded as an image. The folder last
 * picked is kept in AgentSettings.InitialDirectory for the next dialog.
 */
using System;
using System.IO;
using System.Threading;
using Agent.Common.Models;
using AppKit;
using ImageUtility;

namespace Acquisition_Agent.Behaviors
{
    public class FileImportBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "FileImport":
                    RunAcquisitionTask(AcquireFileImport);
                    break;
                default:
                    Error(
                        $"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        private void AcquireFileImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            var filePath = string.Empty;
            // The open panel is AppKit UI, so it has to run on the main thread; the lambda writes
            // the chosen path back into the local variable read below.
            AppDelegate.MainDelegate.InvokeOnMainThread(() => filePath = ShowOpenFileDialog(parameters.Category));
            // An empty path means the dialog was cancelled or dismissed, and the acquisition is
            // cancelled before Triggered is sent.
            if (string.IsNullOrEmpty(filePath))
            {
                CancelAcquisitionTask();
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage("Triggered");
            var attributes = new Models.FileImportDeviceAttributes
            {
                ImportPath = filePath
            };
            try
            {
                if (parameters.Category == "ThreeDeeModel")
                {
                    var fileAsBytes = File.ReadAllBytes(filePath);
                    // Model files are checked by their bytes, not their extension, so a renamed
                    // file of another kind is rejected here.
                    if (!BitmapHelper.IsModelFile(fileAsBytes))
                    {
                        throw new Exception("An invalid file type was imported.");
                    }

                    SendAgentMessage("ImageReady", attributes);

                    SendModelAndThumbnail(fileAsBytes);
                }
                else
                {
                    // TIFF files go through the helper's own loader; every other extension is
                    // loaded by ImageSharp.
                    var bitmap = BitmapHelper.IsTiffFile(filePath) ? BitmapHelper.LoadTiffFromFile(filePath) : SixLabors.ImageSharp.Image.Load(filePath);
                    SendAgentMessage("ImageReady", attributes);

                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the block, including the invalid-type exception above, is
                // rethrown with the file path added and the original kept as the inner exception.
                throw new Exception($"An error occurred during file import of file: {filePath}", ex);
            }
        }

        private string ShowOpenFileDialog(string category)
        {
            string[] allowedFileTypes;
            switch (category)
            {
                case "DigitalSensor":
                case "Panoramic":
                case "Cephalometric":
                case "PhosphorPlate":
                case "IntraoralCamera":
                case "DigitalCamera":
                case "ThreeDeeVolume":
                    allowedFileTypes = new[] {"bmp", "jpg", "jpeg", "png", "tif", "tiff"};
                    break;
                case "ThreeDeeModel":
                    allowedFileTypes = new[] {"ply", "stl"};
                    break;
                default:
                    // Only the listed categories have a picker; any other category throws here.
                    throw new ArgumentOutOfRangeException();
            }

            using (var openFileDialog = new NSOpenPanel())
            {
                openFileDialog.AllowedFileTypes = allowedFileTypes;
                openFileDialog.AllowsMultipleSelection = false;
                openFileDialog.CanChooseDirectories = false;
                // Falls back to the Desktop when the remembered folder is unset or no longer
                // exists.
                openFileDialog.Directory = Directory.Exists(AgentSettings.InitialDirectory)
                    ? AgentSettings.InitialDirectory
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                openFileDialog.Title = "Import File";
                // Brings the agent to the front so the modal panel is not left behind other apps.
                NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
                if (openFileDialog.RunModal() != (int)NSModalResponse.OK)
                {
                    return string.Empty;
                }
                AgentSettings.InitialDirectory = Path.GetDirectoryName(openFileDialog.Filename);
                return openFileDialog.Filename;
            }
        }
    }
}
