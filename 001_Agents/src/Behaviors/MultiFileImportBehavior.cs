/*
 * Lets a user pick one or more image files and sends each as a captured image. Both "FileImport"
 * and "PhosphorPlateFileImport" run the same task. It reports Initialized and Armed, shows a
 * multi-select picker on the main thread, then sends Triggered once, followed by ImageReady and
 * the image with thumbnail for each file.
 */
using System;
using System.IO;
using System.Threading;
using Agent.Common.Models;
using AppKit;
using ImageUtility;

namespace Acquisition_Agent.Behaviors
{
    public class MultiFileImportBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "FileImport":
                case "PhosphorPlateFileImport":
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

            var filePaths = new string[0];
            AppDelegate.MainDelegate.InvokeOnMainThread(() => filePaths = ShowOpenFileDialog());
            // An empty array means the picker was cancelled; the acquisition is cancelled before
            // Triggered is sent.
            if (filePaths.Length == 0)
            {
                CancelAcquisitionTask();
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage("Triggered");
            foreach (var path in filePaths)
            {
                try
                {
                    // TIFF files use the helper's loader; all other allowed types go through
                    // ImageSharp.
                    var bitmap = BitmapHelper.IsTiffFile(path) ? BitmapHelper.LoadTiffFromFile(path) : SixLabors.ImageSharp.Image.Load(path);

                    var attributes = new Models.FileImportDeviceAttributes
                    {
                        ImportPath = path
                    };
                    SendAgentMessage("ImageReady", attributes);

                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                    // Pauses 100 ms after each sent file before moving to the next.
                    Thread.Sleep(100);
                    // In single-acquisition mode only the first file that loads and sends is used;
                    // a file that throws never reaches this check, so the loop moves on to the
                    // next.
                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A failing file is reported through Error and the remaining files are still
                    // imported.
                    Error($"An error occurred during file import of file: {path}", ex);
                }
                // Checked after each file so a cancel stops the import between files.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private string[] ShowOpenFileDialog()
        {
            using (var openFileDialog = new NSOpenPanel())
            {
                // Only image types are offered here, whatever the category, so no 3D model path
                // exists in this import.
                openFileDialog.AllowedFileTypes = new[] {"bmp", "jpg", "jpeg", "png", "tif", "tiff"};
                openFileDialog.AllowsMultipleSelection = true;
                openFileDialog.CanChooseDirectories = false;
                openFileDialog.Directory = Directory.Exists(AgentSettings.InitialDirectory)
                    ? AgentSettings.InitialDirectory
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                openFileDialog.Title = "Import File";
                NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

                if (openFileDialog.RunModal() != (int)NSModalResponse.OK)
                {
                    return new string[0];
                }
                // The folder of the first selected file is remembered for the next dialog.
                AgentSettings.InitialDirectory = Path.GetDirectoryName(openFileDialog.Filenames[0]);
                
                return openFileDialog.Filenames;
            }
        }
    }
}
