/*
 * Flat transfer record for one image with no loading logic; every property is set by whoever
 * builds it. Ids differ in type: OrganizationId and PatientId are strings, like the string ids in
 * the other Data classes, while OnlineUserId and ExamId stay numeric. It carries image and
 * thumbnail paths, sizes and formats. It also holds display settings such as rotation, flips,
 * inversion, gamma, contrast and black and white levels, plus text fields for annotations,
 * calibration and measurements.
 */
namespace GalneZo.Common.Models
{
    public class ImageData
    {
        public ImageData() { }
        public long ImageId { get; set; }
        public string OrganizationId { get; set; }
        public long OnlineUserId { get; set; }
        public string PatientId { get; set; }
        public long ExamId { get; set; }
        public string Category { get; set; }
        public string AcquisitionDevice { get; set; }
        public string Rotation { get; set; }
        public string ImageFormat { get; set; }
        public string ThumbnailFormat { get; set; }
        public string Filter { get; set; }
        public long AcquisitionDate { get; set; }
        public string Timezone { get; set; }
        /// <summary>
        /// Kept as an array; Extensions provides FromStringToIntArray and FromIntArrayToString for
        /// a comma-separated text form.
        /// </summary>
        public int[] ToothNumbers { get; set; }
        public string AcquisitionDeviceAttributes { get; set; }
        public string ImagePath { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public string ImageHash { get; set; }
        public string ThumbnailPath { get; set; }
        public int ThumbnailWidth { get; set; }
        public int ThumbnailHeight { get; set; }
        public int? TemplateIndex { get; set; }
        public bool IsGrayscale { get; set; }
        public bool IsFlipped { get; set; }
        public bool IsMirrored { get; set; }
        public short AdditionalRotation { get; set; }
        public bool IsInverted { get; set; }
        public double Gamma { get; set; }
        public int Contrast { get; set; }
        public short BlackLevel { get; set; }
        public short WhiteLevel { get; set; }
        public string Annotations { get; set; }
        public string CalibrationLine { get; set; }
        public double? CalibrationValue { get; set; }
        public double? CalibratedPixelSize { get; set; }
        public string Measurements { get; set; }
        public bool IsHidden { get; set; }
        public bool IsDeleted { get; set; }
        public string ImageSrc { get; set; }
        public string ThumbnailSrc { get; set; }
        public int? CustomFilterLevel { get; set; }
    }
}
