/*
 * Acquires intraoral camera images from three kinds of external capture software. For the SoPro
 * and VideoGlide paths it launches a desktop app with "open -a", then polls a folder every 100 ms,
 * sending each image file it finds and deleting it afterwards. For the two Dexis names it uses a
 * DtxClient instead, reserving the device and receiving images through callbacks. Each path sends
 * Initialized and Armed once its source is started, then Triggered, ImageReady and the image with
 * thumbnail per capture. With IsSingleAcquisition the task ends after the first image; otherwise
 * it runs until cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Acquisition_Agent.Wrappers.DtxStudioBridge;
using Agent.Common.Models;
using CoreGraphics;
using Foundation;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Behaviors
{
    public class LegacyIntraoralCameraBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "SoProActeon":
                    RunAcquisitionTask(AcquireSoPro);
                    break;
                case "DigitalDocIris":
                    RunAcquisitionTask(AcquireDigitalDoc);
                    break;
                case "DexisDexcam4":
                case "DexisCariVu":
                    RunAcquisitionTask(AcquireDtxStudio);
                    break;
                default:
                    Error(
                        $"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        private void AcquireSoPro(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Both SoPro applications are given this shared folder as their output path, and it is
            // also the folder the loop below polls.
            var path = "/Users/Shared";
            var soProApp = "/Applications/ACTEON/AVAM/AVAM.app";
            var isAvam = true;
            // The AVAM application is used whenever it is installed; its captures are found
            // through .nfo files with a PNG beside each.
            if (Directory.Exists(soProApp))
            {
                var avamArguments = $"/dent /output_format_png /image_path \"{path}\"";
                var process = Process.Start(new ProcessStartInfo("open", $"-a \"{soProApp}\" -n --args {avamArguments}")
                    {UseShellExecute = false});

                if (process == null)
                {
                    throw new Exception("No sensors are connected.");
                }
            }
            else
            {
                isAvam = false;
                // SOPRO Capture is launched only when no process with that name is running; if one
                // is, its output folder is polled without starting another.
                if (Process.GetProcessesByName("SOPRO Capture").Length == 0)
                {
                    soProApp = "/Applications/SOPRO Capture/SOPRO Capture.app";
                    // Two install locations are tried; the second is used whenever the first
                    // folder is missing.
                    if (!Directory.Exists(soProApp))
                    {
                        soProApp = "/Applications/SOPRO/SOPRO Capture.app";
                    }

                    // Default size kept if the screen frame is not read; the frame itself is
                    // AppKit state, so it is fetched on the main thread.
                    var workingArea = new CGRect(0, 0, 1024, 768);
                    AppDelegate.MainDelegate.InvokeOnMainThread(() => workingArea = AppKit.NSScreen.MainScreen.Frame);
                    // Places a 640x480 window against the right edge, centred vertically: the
                    // 1024x768 default gives x = 384 and y = 144, and a 1440x900 screen gives x =
                    // 800 and y = 210.
                    var soProArguments =
                        $"{workingArea.Width - 640} {(workingArea.Height - 480) / 2f} 640 480 0 \"{path}\"";
                    var process = Process.Start(
                        new ProcessStartInfo("open", $"-a \"{soProApp}\" -n --args {soProArguments}")
                        {
                            UseShellExecute = false
                        });

                    if (process == null)
                    {
                        throw new Exception("No sensors are connected.");
                    }
                }
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                var anyAcquisitions = false;

                // AVAM is polled by its .nfo files, which are mapped to their PNG below; SOPRO
                // Capture images are matched by the "Image_" prefix.
                var imageFiles = Directory.GetFiles(path, isAvam ? "*.nfo" : "Image_*.*");
                for (var i = 0; i < imageFiles.Length; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var imageFile = imageFiles[i];
                    // Locked files are skipped on this pass and picked up on a later one.
                    if (Agent.Common.Utility.IsFileLocked(imageFile))
                    {
                        continue;
                    }

                    if (isAvam)
                    {
                        // For AVAM the .nfo only marks a capture; the PNG beside it is the image
                        // that is loaded, and it has to be unlocked as well.
                        imageFile = Path.ChangeExtension(imageFile, "png");
                        if (Agent.Common.Utility.IsFileLocked(imageFile))
                        {
                            continue;
                        }
                    }

                    SendAgentMessage("Triggered");

                    var bitmap = SixLabors.ImageSharp.Image.Load(imageFile);
                    SendAgentMessage("ImageReady", new DeviceAttributes());

                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);

                    // Deleting the handled files keeps the next pass from sending them again.
                    File.Delete(imageFile);
                    if (isAvam)
                    {
                        File.Delete(Path.ChangeExtension(imageFile, "nfo"));
                    }

                    anyAcquisitions = true;

                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }

                // The inner break only leaves the file loop; this check also ends polling once one
                // image has been sent.
                if (parameters.IsSingleAcquisition & anyAcquisitions)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            // Turns a cancellation seen by the loop into an OperationCanceledException, so a
            // cancelled task ends by exception rather than a normal return.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void AcquireDigitalDoc(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The loop below looks for files named "Snapshot_*" in the user's Documents folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            var process = Process.Start(
                new ProcessStartInfo("open", "-a \"/Applications/VideoGlide/VideoGlide Capture.app\"")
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

                var imageFiles = Directory.GetFiles(path, "Snapshot_*.*");
                foreach (var imageFile in imageFiles)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (Agent.Common.Utility.IsFileLocked(imageFile))
                    {
                        continue;
                    }

                    SendAgentMessage("Triggered");

                    var bitmap = SixLabors.ImageSharp.Image.Load(imageFile);
                    SendAgentMessage("ImageReady", new DeviceAttributes());

                    SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);

                    File.Delete(imageFile);

                    anyAcquisitions = true;

                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }

                if (parameters.IsSingleAcquisition & anyAcquisitions)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void AcquireDtxStudio(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var client = new DtxClient();
            // Set only after Reserve completes, so Release in the finally block runs only for a
            // reserved device; a failure in Connect or Reserve skips it.
            var acquireForegrounded = false;

            try
            {
                // Waiting with the token lets a cancel interrupt the connection attempt with an
                // OperationCanceledException.
                client.Connect().Wait(cancellationToken);

                SendAgentMessage("Initialized");
                SendAgentMessage("Armed");

                var isPendingImage = false;
                // Reserve can already deliver an image; the callback records that in
                // isPendingImage so Acquire is skipped below.
                client.Reserve("IOCAMERA", parameters.IsSingleAcquisition,
                        (device, image, bitmap) =>
                        {
                            isPendingImage = true;

                            SendAgentMessage("Triggered");

                            var attributes = new Agent.Common.Models.DeviceAttributes
                            {
                                SerialNumber = device.serialNumber,
                                PixelSpacing = image.imagerPixelSpacing.column
                            };

                            SendAgentMessage("ImageReady", attributes);

                            SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                        })
                    .Wait(cancellationToken);

                acquireForegrounded = true;

                // Don't call `Acquire` if we've already received an image from the Reserve call
                if (isPendingImage)
                {
                    return;
                }

                client.Acquire(parameters.IsSingleAcquisition, cancellationToken,
                        deviceState =>
                        {
                            // An abort reported by the device cancels the acquisition task.
                            if (deviceState == "acquireAborted.notification")
                            {
                                CancelAcquisitionTask();
                            }
                        },
                        (device, image, bitmap) =>
                        {
                            SendAgentMessage("Triggered");

                            var attributes = new Agent.Common.Models.DeviceAttributes
                            {
                                SerialNumber = device.serialNumber,
                                PixelSpacing = image.imagerPixelSpacing.column
                            };

                            SendAgentMessage("ImageReady", attributes);

                            SendImageAndThumbnail(bitmap, parameters.Category, parameters.Name);
                        })
                    .Wait(cancellationToken);
            }
            catch (AggregateException ex)
            {
                // Task.Wait wraps failures in AggregateException; the innermost exception is
                // rethrown so callers see the original error.
                throw ex.GetBaseException();
            }
            finally
            {
                if (acquireForegrounded)
                {
                    // Release is waited on for at most five seconds, so a stalled release cannot
                    // hold the task open indefinitely.
                    client.Release().Wait(TimeSpan.FromSeconds(5));
                }
            }
        }
    }
}
