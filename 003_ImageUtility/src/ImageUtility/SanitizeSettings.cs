namespace ImageUtility
{
    /// <summary>
    /// Defines a set of parameters for image sanitization.
    /// </summary>
    public sealed class SanitizeSettings
    {
        /// <summary>
        /// A value indicating whether to save as Jpeg image.
        /// </summary>
        public bool ForceJpeg;

        /// <summary>
        /// A value indicating whether to apply gamma.
        /// </summary>
        public bool ApplyGamma;

        /// <summary>
        /// A value indicating whether to apply median filtering.
        /// </summary>
        public bool ApplyPreMedian;

        /// <summary>
        /// A value indicating whether to apply any sharpening.
        /// </summary>
        public bool ApplyUnsharpMask;

        /// <summary>
        /// A value indicating whether to apply median filtering.
        /// </summary>
        public bool ApplyPostMedian;

        /// <summary>
        /// A value indicating whether to save as Grayscale.
        /// </summary>
        public bool CreateGrayscale = true;

        /// <summary>
        /// The grayscale jpeg quality.
        /// </summary>
        public int GrayscaleJpegQuality = 96;

        /// <summary>
        /// The gamma to apply to the image.
        /// </summary>
        public int GammaAmount = 100;

        /// <summary>
        /// The pre-unsharp mask median radio which must be greater then 2.
        /// </summary>
        public int PreMedianRadius = 3;

        /// <summary>
        /// The radius of the kernel used in unsharp masking.
        /// </summary>
        public int UnsharpMaskRadius = 15;

        /// <summary>
        /// The amount of sharpening to apply in unsharp masking.
        /// </summary>
        public int UnsharpMaskAmount = 20;

        /// <summary>
        /// The post-unsharp mask median radio which must be greater then 2.
        /// </summary>
        public int PostMedianRadius = 3;
    }
}
