/*
 * Runs an acquisition endpoint. A "SetParameters" message stores the deserialized parameters and
 * hands them to the subclass's BeginAcquisition, which can call RunAcquisitionTask with its device
 * routine. RunAcquisitionTask cancels any running task and starts the new one on the thread pool;
 * the routine streams its results through the Send helpers, which check the static megabyte
 * limits. "CancelAcquisition" and closing the socket both cancel the current token, and
 * _taskLocker guards the shared token source against starts, cancels and task cleanup happening at
 * the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Models;
using ImageUtility;
using IniParser.Model;
using SixLabors.ImageSharp;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// Base of every acquisition endpoint. The browser sends "SetParameters" to start an acquisition and
    /// "CancelAcquisition" to stop it; the device routine runs on a task and streams "ImageReady" followed
    /// by the image (or model, or volume) and its thumbnail. A task that ends normally sends "AcquisitionComplete".
    /// </summary>
    public abstract class AcquisitionBehavior : LoggedBehavior
    {
        /// <summary>
        /// The Oversize limits are in megabytes; for example, a limit of 20 becomes 20 × 1,048,576
        /// = 20,971,520 bytes.
        /// </summary>
        private const int MegaByte = 1024 * 1024;

        /// <summary>
        /// Guards _cancellationTokenSource, which the message thread, OnClose and each task's
        /// finally block all read or replace.
        /// </summary>
        private readonly object _taskLocker = new object();
        private AcquisitionParameters _parameters;
        private CancellationTokenSource _cancellationTokenSource;

        public static int OversizeImageLimit { get; set; }
        public static int OversizeModelLimit { get; set; }
        public static int OversizeVolumeLimit { get; set; }
        public static IniData IniData { get; set; }
        public static string DCMTKPath { get; set; }
        public static bool UseInternalPatientId { get; set; }
        public static Func<byte[], string, string, byte[][]> SanitizeImageHandler { get; set; }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "SetParameters":
                    // Stored before BeginAcquisition runs, because RunAcquisitionTask captures
                    // _parameters rather than taking them as an argument.
                    _parameters = MessageBroker.Deserialize<AcquisitionParameters>(agentMessage.Data);
                    BeginAcquisition(_parameters);
                    break;
                case "CancelAcquisition":
                    CancelAcquisitionTask();
                    break;
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            CancelAcquisitionTask();
            base.OnClose(e);
        }

        protected abstract void BeginAcquisition(AcquisitionParameters parameters);

        protected void RunAcquisitionTask(Action<AcquisitionParameters, CancellationToken> acquisition)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            lock (_taskLocker)
            {
                // Cancels the earlier acquisition so that only one is current; the earlier task
                // still runs its own finally block.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = cancellationTokenSource;
            }

            // A local copy, so a later SetParameters that replaces _parameters does not change
            // what this running task sees.
            var parameters = _parameters;
            Task.Run(() =>
            {
                try
                {
                    acquisition(parameters, cancellationTokenSource.Token);
                    // Sent only when the routine returns; a cancelled routine ends in the
                    // OperationCanceledException branch, which only logs and tells the browser
                    // nothing.
                    SendAgentMessage("AcquisitionComplete");
                }
                catch (OperationCanceledException)
                {
                    MessageBroker.Logger.LogInfo(BehaviorName + " acquisition cancelled.");
                }
                catch (Exception ex)
                {
                    Error(ex.Message, ex);
                }
                finally
                {
                    lock (_taskLocker)
                    {
                        // Clears the field only if it still holds this task's source; if a newer
                        // task has replaced it, clearing would leave CancelAcquisitionTask unable
                        // to reach the newer one.
                        if (_cancellationTokenSource == cancellationTokenSource)
                        {
                            _cancellationTokenSource = null;
                        }
                    }

                    // Disposed after the field stops referring to it, so a later
                    // CancelAcquisitionTask cannot reach this source.
                    cancellationTokenSource.Dispose();
                }
            });
        }

        protected void CancelAcquisitionTask()
        {
            lock (_taskLocker)
            {
                _cancellationTokenSource?.Cancel();
            }
        }

        protected void SendImageAndThumbnail(byte[] image, byte[] thumbnail)
        {
            // An oversize image sends an error, and neither the image nor its thumbnail goes out;
            // with a limit of 0, every non-empty image is rejected.
            if (image.Length > OversizeImageLimit * MegaByte)
            {
                Error("Acquired image was too large.", null);
                return;
            }

            Send(image);
            Send(thumbnail);
        }

        protected void SendPreviewImage(byte[] image)
        {
            Send(image);
        }

        /// <summary>
        /// Sends a PLY or STL model, then a thumbnail that shows its points seen from the front.
        /// </summary>
        protected void SendModelAndThumbnail(byte[] model)
        {
            if (model.Length > OversizeModelLimit * MegaByte)
            {
                Error("Acquired model was too large.", null);
                return;
            }

            Send(model);
            Send(ModelThumbnail.Create(model));
        }

        /// <summary>
        /// Sends a DICOM volume (several files are zipped first, a zipped volume goes as it is) in blocks, then a thumbnail of its middle slice.
        /// </summary>
        protected void SendVolumeAndThumbnail(string[] volumePaths)
        {
            // A single path (a lone DICOM file or an already zipped volume) is sent as it is;
            // several paths are first zipped into zipPath.
            var volumePath = volumePaths[0];
            // All three temporary names are made up front so the finally block can delete
            // whichever files were actually created.
            var zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            var slicePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            var zippedSlicePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dcm");
            try
            {
                if (volumePaths.Length > 1)
                {
                    using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    {
                        foreach (var path in volumePaths)
                        {
                            archive.CreateEntryFromFile(path, Path.GetFileName(path));
                        }
                    }

                    volumePath = zipPath;
                }

                // Picks the middle path in ordinal order at index Length / 2, so 5 paths give the
                // third and 4 paths also give the third.
                var middleSlice = volumePaths.OrderBy(path => path, StringComparer.Ordinal).ElementAt(volumePaths.Length / 2);
                // When that file is a zip, its middle non-empty entry (directory entries have
                // length 0) is extracted and converted instead.
                if (Path.GetExtension(middleSlice).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (var archive = ZipFile.OpenRead(middleSlice))
                    {
                        var slices = archive.Entries.Where(entry => entry.Length > 0).OrderBy(entry => entry.FullName, StringComparer.Ordinal).ToArray();
                        slices[slices.Length / 2].ExtractToFile(zippedSlicePath);
                        middleSlice = zippedSlicePath;
                    }
                }

                // Uses DCMTK's dcm2pnm to write the slice as PNG (+on), with the window set from
                // the pixel minimum and maximum (+Wm).
                using (var converter = Process.Start(new ProcessStartInfo(Path.Combine(DCMTKPath, "dcm2pnm"))
                {
                    ArgumentList = { "+on", "+Wm", middleSlice, slicePath },
                    RedirectStandardError = true
                }))
                {
                    converter.WaitForExit();
                    // A failed conversion throws before anything is sent; the finally block still
                    // removes the temporary files.
                    if (converter.ExitCode != 0)
                    {
                        throw new Exception("Could not make the volume thumbnail: " + converter.StandardError.ReadToEnd());
                    }
                }

                byte[] thumbnail;
                using (var slice = Image.Load(slicePath))
                {
                    // The second array the helper returns is used as the thumbnail.
                    thumbnail = BitmapHelper.SanitizeRecoveryBitmap(slice, true, false)[1];
                }

                // The volume goes before its thumbnail, the same order as the image and model
                // senders.
                SendInBlocks(volumePath, OversizeVolumeLimit);
                Send(thumbnail);
            }
            finally
            {
                File.Delete(zipPath);
                File.Delete(slicePath);
                File.Delete(zippedSlicePath);
            }
        }
    }
}
