/*
 * Drives the update window: the download button fetches the installer package from BaseUrl onto
 * the user's Desktop and shows progress, and on success opens the package and quits the app.
 * ClickDownload creates a fresh WebClient each time, and its progress and completion events update
 * the indicator and then either re-enable the button with an alert, quietly reset on cancel, or
 * launch the installer. The single _webClient field is shared by ClickDownload, ClickLater and
 * Dispose, and each cancels and disposes any running client before replacing or dropping it.
 * BaseUrl must be set before the download button is clicked.
 */
using System;
using AppKit;
using Foundation;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;

namespace Acquisition_Agent
{
    [Register("AutoUpdateWindowController")]
    public class AutoUpdateWindowController : NSWindowController
    {
        /// <summary>
        /// The download requests BaseUrl + "/" + InstallerName, so a BaseUrl ending in a slash
        /// gives a doubled slash in the request.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Client of the latest download attempt; null before the first click and after ClickLater
        /// or Dispose.
        /// </summary>
        private WebClient _webClient;

        private string InstallerDirectory
        {
            get
            {
                // DoNotVerify returns the Desktop path without checking that the folder exists,
                // which is why ClickDownload creates the directory before downloading.
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify);
            }
        }

        private string InstallerName
        {
            get
            {
                return "Acquisition Agent Installer.pkg";
            }
        }

        private string InstallerPath
        {
            get
            {
                return Path.Combine(InstallerDirectory, InstallerName);
            }
        }

        public AutoUpdateWindowController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public AutoUpdateWindowController(NSCoder coder) : base(coder)
        {
        }

        public AutoUpdateWindowController() : base("AutoUpdateWindow")
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            DownloadProgressIndicator.DoubleValue = 0;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_webClient != null)
            {
                // Cancelling first makes an in-flight download finish through the cancelled branch
                // of the completion handler instead of continuing to write the file.
                _webClient.CancelAsync();
                _webClient.Dispose();
                _webClient = null;
            }
        }

        /// <summary>
        /// Typed view of the controller's window; the cast holds because the nib's window is
        /// registered as AutoUpdateWindow.
        /// </summary>
        public new AutoUpdateWindow Window => (AutoUpdateWindow)base.Window;

        private void _webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, matching an indicator with the default 0 to
            // 100 range; for example, 512 KB of 2 MB received shows 25.
            DownloadProgressIndicator.DoubleValue = e.ProgressPercentage;
        }

        private void _webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation comes from a newer download, ClickLater or Dispose, so only the bar is
            // reset and the button state is left to the code that cancelled.
            if (e.Cancelled)
            {
                DownloadProgressIndicator.DoubleValue = 0;
                return;
            }

            // Re-enabling the button lets the user retry; the next click deletes any file already
            // at InstallerPath before downloading again.
            if (e.Error != null)
            {
                MainClass.Logger.LogError("Unable to download the acquisition agent installer from url:" + BaseUrl + " to location: " + InstallerPath);
                MainClass.Logger.LogError(e.Error);
                ShowDownloadErrorAlert();
                DownloadButton.Enabled = true;
                return;
            }

            MainClass.Logger.LogInfo("Acquisition Agent Install downloaded. Launching the process.");

            try
            {
                // The path is passed as a single argument, so the spaces in the installer name
                // need no quoting; the app quits only if open starts without throwing.
                Process.Start("open", new[] { InstallerPath });
                NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
            }
            catch (Exception ex)
            {
                MainClass.Logger.LogError("Unable to run the acquisition agent installer from location:" + InstallerPath);
                MainClass.Logger.LogError(ex);
                ShowDownloadErrorAlert();
                DownloadButton.Enabled = true;
                return;
            }
        }

        private void ShowDownloadErrorAlert()
        {
            var alert = new NSAlert() { MessageText = "Error", InformativeText = "An error occurred downloading the acquisition agent installer. Please check the internet connection and try again or contact technical support." };
            alert.RunModal();
        }
        
        #region Designer Outlets

        [Outlet]
        private NSButton DownloadButton { get; set; }

        [Outlet]
        private NSProgressIndicator DownloadProgressIndicator { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (DownloadProgressIndicator != null)
            {
                DownloadProgressIndicator.Dispose();
                DownloadProgressIndicator = null;
            }

            if (DownloadButton != null)
            {
                DownloadButton.Dispose();
                DownloadButton = null;
            }
        }

        #endregion
        
        #region Designer Actions

        /// <summary>
        /// Disables the button so the UI starts only one download at a time, clears any earlier
        /// file, then starts an asynchronous download; the method returns at once and the outcome
        /// arrives in _webClient_DownloadFileCompleted.
        /// </summary>
        [Action("ClickDownload:")]
        private void ClickDownload(NSObject sender)
        {
            DownloadButton.Enabled = false;
            DownloadProgressIndicator.DoubleValue = 0;

            try
            {
                if (File.Exists(InstallerPath))
                {
                    File.Delete(InstallerPath);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is only logged; the download still goes ahead to the same path.
                MainClass.Logger.LogError("Unable to delete existing installer.");
                MainClass.Logger.LogError(ex);
            }

            if (_webClient != null)
            {
                // The old client still raises its completion event with Cancelled set, which only
                // resets the bar.
                _webClient.CancelAsync();
                _webClient.Dispose();
            }

            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += _webClient_DownloadProgressChanged;
            _webClient.DownloadFileCompleted += _webClient_DownloadFileCompleted;
            try
            {
                Directory.CreateDirectory(InstallerDirectory);
                // Only errors raised while starting, such as a malformed URI or a failed directory
                // creation, are caught here; network failures arrive later through e.Error.
                _webClient.DownloadFileAsync(new Uri(BaseUrl + "/" + InstallerName), InstallerPath);
            }
            catch (Exception ex)
            {
                MainClass.Logger.LogError("Unable to download the acquisition agent installer from url:" + BaseUrl + " to location: " + InstallerPath);
                MainClass.Logger.LogError(ex);
                ShowDownloadErrorAlert();
                DownloadButton.Enabled = true;
                return;
            }
        }

        /// <summary>
        /// Abandons any running download and closes the window without quitting the app.
        /// </summary>
        [Action("ClickLater:")]
        private void ClickLater(NSObject sender)
        {
            if (_webClient != null)
            {
                _webClient.CancelAsync();
                _webClient.Dispose();
                _webClient = null;
            }

            Window.Close();
        }

        #endregion
    }
}
