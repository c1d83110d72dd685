/*
 * Turns acquired images into sanitized encoded byte arrays and sends them on. The public
 * SanitizeImage decodes raw bytes with ImageSharp and picks either the recovery-device path or the
 * per-device settings path. SendImageAndThumbnail reuses the private settings path for images
 * already in memory, and SendPreviewImage produces a single preview encoding. In every path,
 * grayscale output is decided by the category.
 */
using Agent.Common;
using Agent.Common.Models;
using ImageUtility;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Behaviors
{
    public abstract class AcquisitionBehavior : Agent.Common.Behaviors.AcquisitionBehavior
    {
        #region public methods
        /// <summary>
        /// The using declaration disposes the decoded image when the method returns, so both
        /// branches finish sanitizing first. Only the recovery device takes the second branch. Its
        /// sanitizer is told whether the original bytes were a JPEG, and that check runs on the raw
        /// bytes rather than on the decoded image.
        /// </summary>
        public static byte[][] SanitizeImage(byte[] imageBytes, string category, string deviceName)
        {
            using Image image = Image.Load(imageBytes);
            bool createGrayscale = AgentCategory.IsGrayscale(category);

            if (deviceName != DeviceNames.Recovery)
            {
                return SanitizeImage(image, createGrayscale, deviceName);
            }
            bool downloadedJpeg = BitmapHelper.IsJpegFile(imageBytes);
            return BitmapHelper.SanitizeRecoveryBitmap(image, createGrayscale, downloadedJpeg);
        }
        #endregion

        #region private methods
        private static byte[][] SanitizeImage(Image image, bool createGrayscale, string deviceName)
        {
            // JPEG and filter choices are read from IniData under deviceName, so each device can
            // differ. The grayscale JPEG quality is one global value. All of them are copied into
            // a single SanitizeSettings for BitmapHelper.
            bool forceJpeg = SettingsUtility.ReadJpegSetting(IniData, deviceName);
            int grayscaleJpegQuality = AgentSettings.GrayscaleJpegQuality;
            FilterSettings filters = SettingsUtility.ReadFilterSettings(IniData, deviceName);
            
            SanitizeSettings settings = new SanitizeSettings
            {
                CreateGrayscale = createGrayscale,
                ForceJpeg = forceJpeg,
                GrayscaleJpegQuality = grayscaleJpegQuality,
                ApplyGamma = filters.ApplyGamma,
                GammaAmount = filters.GammaAmount,
                ApplyPreMedian = filters.ApplyPreMedian,
                PreMedianRadius = filters.PreMedianRadius,
                ApplyUnsharpMask = filters.ApplyUnsharpMask,
                UnsharpMaskRadius = filters.UnsharpMaskRadius,
                UnsharpMaskAmount = filters.UnsharpMaskAmount,
                ApplyPostMedian = filters.ApplyPostMedian,
                PostMedianRadius = filters.PostMedianRadius
            };

            return BitmapHelper.SanitizeBitmap(image, settings);
        }

        protected void SendPreviewImage(Image image, string category)
        {
            bool createGrayscale = AgentCategory.IsGrayscale(category);
            byte[] imageBytes = BitmapHelper.SanitizePreviewBitmap(image, createGrayscale);
            SendPreviewImage(imageBytes);
        }

        protected void SendImageAndThumbnail(Image image, string category, string deviceName)
        {
            bool createGrayscale = AgentCategory.IsGrayscale(category);
            byte[][] bitmaps = SanitizeImage(image, createGrayscale, deviceName);
            // Index 0 is sent as the full image and index 1 as its thumbnail.
            SendImageAndThumbnail(bitmaps[0], bitmaps[1]);
        }
        #endregion
    }
}
