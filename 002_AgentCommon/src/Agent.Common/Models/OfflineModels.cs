namespace Agent.Common.Models
{
    public class OfflineInfo
    {
        public string CountryCode { get; set; }
        public string ToothNotation { get; set; }
        public string Timezone { get; set; }
    }

    public class OfflinePatient
    {
        public long PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long? DateOfBirth { get; set; }
        public int OfflineImageCount { get; set; }
    }

    public class OfflineExam
    {
        public long ExamId { get; set; }
        public string Category { get; set; }
        public string ProcedureCode { get; set; }
        public string Template { get; set; }
        public string Name { get; set; }
        public long ExamDate { get; set; }
        public int OfflineImageCount { get; set; }
    }

    public class OfflineImage
    {
        public long ImageId { get; set; }
        public string Category { get; set; }
        public string AcquisitionDevice { get; set; }
        public string Rotation { get; set; }
        public string ImageFormat { get; set; }
        public string ThumbnailFormat { get; set; }
        public string Filter { get; set; }
        public long AcquisitionDate { get; set; }
        public int[] ToothNumbers { get; set; }
        public string AcquisitionDeviceAttributes { get; set; }
        public string ImagePath { get; set; }
        public string ThumbnailPath { get; set; }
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
        public int? CustomFilterLevel { get; set; }
    }
}
