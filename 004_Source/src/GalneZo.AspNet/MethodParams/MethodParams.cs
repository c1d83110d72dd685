/*
 * Defines plain request-body types, one per API call, that System.Text.Json fills from a JSON
 * object whose members are named by position (Param0, Param1 and so on) rather than by field name.
 * Each class has a public parameterless constructor and settable properties, so the deserializer
 * can create the instance and assign each matching member. A member absent from the JSON leaves
 * the property at its default. The slot numbers alone decide which property receives which value,
 * so a caller must send values in the slot order each class declares.
 */
using GalneZo.Common.Models;
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams {
    /// <summary>
    /// This file contains the list of accepted parameters for each defined API call.
    /// It maps the JSON request object to our C# models.
    /// </summary>

    public class AddSingleImageToDatabaseParams {
        /// <summary>
        /// An explicit public parameterless constructor, which the deserializer uses to create the
        /// object before it sets properties; if another constructor were added without this one,
        /// binding would stop working.
        /// </summary>
        public AddSingleImageToDatabaseParams() { }
        /// <summary>
        /// Slot numbering is the contract: here Param3 must be ExamId. Inserting a property in the
        /// middle shifts every later slot, so a client still sending the old order would put values
        /// into the wrong properties or fail type conversion.
        /// </summary>
        [JsonPropertyName("Param0")]
        public string ImageGuid { get; set; }
        [JsonPropertyName("Param1")]
        public string ImageContentType { get; set; }
        [JsonPropertyName("Param2")]
        public string ThumbContentType { get; set; }
        /// <summary>
        /// Non-nullable long: when Param3 is omitted, ExamId stays 0, and under default options a
        /// JSON null here makes deserialization throw.
        /// </summary>
        [JsonPropertyName("Param3")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param4")]
        public string Category { get; set; }
        [JsonPropertyName("Param5")]
        public string Device { get; set; }
        [JsonPropertyName("Param6")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param7")]
        public string Filter { get; set; }
        /// <summary>
        /// Nullable, unlike ExamId, so a null or omitted Param8 gives null. A value must be a JSON
        /// number within long range; a quoted number is rejected under default options.
        /// </summary>
        [JsonPropertyName("Param8")]
        public long? AcquisitionDate { get; set; }
        /// <summary>
        /// An omitted slot or JSON null gives a null array, and [] gives an empty one; any element
        /// outside int range fails the whole request.
        /// </summary>
        [JsonPropertyName("Param9")]
        public int[] Toothnumbers { get; set; }
        [JsonPropertyName("Param10")]
        public string AcquisitionDeviceAttributes { get; set; }
        /// <summary>
        /// Omitted width and height slots leave 0, so a zero size cannot be told apart from a
        /// missing one.
        /// </summary>
        [JsonPropertyName("Param11")]
        public int ImageWidth { get; set; }
        [JsonPropertyName("Param12")]
        public int ImageHeight { get; set; }
        [JsonPropertyName("Param13")]
        public string ImageHash { get; set; }
        [JsonPropertyName("Param14")]
        public int ThumbnailWidth { get; set; }
        [JsonPropertyName("Param15")]
        public int ThumbnailHeight { get; set; }
        /// <summary>
        /// Needs a JSON true or false, and defaults to false when omitted; by default, numbers such
        /// as 0 or 1 are not accepted for a bool.
        /// </summary>
        [JsonPropertyName("Param16")]
        public bool IsGrayscale { get; set; }
        [JsonPropertyName("Param17")]
        public string PatientId { get; set; }
        /// <summary>
        /// Nullable bool, so an omitted Param18 yields null rather than false; the template class
        /// below declares the same flag as a plain bool.
        /// </summary>
        [JsonPropertyName("Param18")]
        public bool? IsFlipped { get; set; }
        [JsonPropertyName("Param19")]
        public bool? IsMirrored { get; set; }
        /// <summary>
        /// A short holds -32768 to 32767: a value of 90 binds, while 40000 makes deserialization
        /// throw.
        /// </summary>
        [JsonPropertyName("Param20")]
        public short? AdditionalRotation { get; set; }
        [JsonPropertyName("Param21")]
        public bool? IsInverted { get; set; }
        /// <summary>
        /// Accepts integral or fractional JSON numbers, for example 1 or 1.2; null or omitted gives
        /// null.
        /// </summary>
        [JsonPropertyName("Param22")]
        public double? Gamma { get; set; }
        [JsonPropertyName("Param23")]
        public int? Contrast { get; set; }
        [JsonPropertyName("Param24")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param25")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param26")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param27")]
        public double? CalibrationValue { get; set; }
        [JsonPropertyName("Param28")]
        public double? CalibratedPixelSize { get; set; }
        [JsonPropertyName("Param29")]
        public bool? IsHidden { get; set; }
        /// <summary>
        /// Last slot, so this request has 31 slots, Param0 through Param30.
        /// </summary>
        [JsonPropertyName("Param30")]
        public bool? IsDeleted { get; set; }
    }

    /// <summary>
    /// The first seven slots match the single-image class, but here Param7 and Param8 are
    /// non-nullable IsMirrored and IsFlipped and Filter moves to Param9, which shifts every later
    /// slot. For example, a Filter string sent as Param7 would target the bool IsMirrored and fail.
    /// TemplateIndex adds a further slot, for 32 in total.
    /// </summary>
    public class AddTemplateImageToDatabaseParams {
        public AddTemplateImageToDatabaseParams() { }
        [JsonPropertyName("Param0")]
        public string ImageGuid { get; set; }
        [JsonPropertyName("Param1")]
        public string ImageContentType { get; set; }
        [JsonPropertyName("Param2")]
        public string ThumbContentType { get; set; }
        [JsonPropertyName("Param3")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param4")]
        public string Category { get; set; }
        [JsonPropertyName("Param5")]
        public string Device { get; set; }
        [JsonPropertyName("Param6")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param7")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param8")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param9")]
        public string Filter { get; set; }
        [JsonPropertyName("Param10")]
        public long? AcquisitionDate { get; set; }
        [JsonPropertyName("Param11")]
        public int[] Toothnumbers { get; set; }
        [JsonPropertyName("Param12")]
        public string AcquisitionDeviceAttributes { get; set; }
        [JsonPropertyName("Param13")]
        public int ImageWidth { get; set; }
        [JsonPropertyName("Param14")]
        public int ImageHeight { get; set; }
        [JsonPropertyName("Param15")]
        public string ImageHash { get; set; }
        [JsonPropertyName("Param16")]
        public int ThumbnailWidth { get; set; }
        [JsonPropertyName("Param17")]
        public int ThumbnailHeight { get; set; }
        /// <summary>
        /// Plain int, so an omitted Param18 binds as template index 0.
        /// </summary>
        [JsonPropertyName("Param18")]
        public int TemplateIndex { get; set; }
        [JsonPropertyName("Param19")]
        public bool IsGrayscale { get; set; }
        [JsonPropertyName("Param20")]
        public string PatientId { get; set; }
        [JsonPropertyName("Param21")]
        public short? AdditionalRotation { get; set; }
        [JsonPropertyName("Param22")]
        public bool? IsInverted { get; set; }
        [JsonPropertyName("Param23")]
        public double? Gamma { get; set; }
        [JsonPropertyName("Param24")]
        public int? Contrast { get; set; }
        [JsonPropertyName("Param25")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param26")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param27")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param28")]
        public double? CalibrationValue { get; set; }
        [JsonPropertyName("Param29")]
        public double? CalibratedPixelSize { get; set; }
        [JsonPropertyName("Param30")]
        public bool? IsHidden { get; set; }
        [JsonPropertyName("Param31")]
        public bool? IsDeleted { get; set; }
    }

    /// <summary>
    /// Workup is a string, so the client must send it as a JSON string; a nested JSON object in
    /// Param2 fails deserialization.
    /// </summary>
    public class AddVolumeWorkupToDatabaseParams {
        public AddVolumeWorkupToDatabaseParams() { }
        [JsonPropertyName("Param0")]
        public long ExamImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string Workup { get; set; }
    }

    /// <summary>
    /// The property is spelled ToothNumbers here and Toothnumbers in other classes. Only the
    /// JsonPropertyName affects binding, so clients never see the difference.
    /// </summary>
    public class GetAllImagesParams {
        public GetAllImagesParams() { }
        [JsonPropertyName("Param0")]
        public int[] ToothNumbers { get; set; }
        [JsonPropertyName("Param1")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// CustomTemplateId is nullable here, so a request may send null or omit it; in
    /// SetCustomTemplateIsHiddenParams it is a plain long.
    /// </summary>
    public class GetCustomTemplateOrdersParams {
        public GetCustomTemplateOrdersParams() { }
        [JsonPropertyName("Param0")]
        public string Template { get; set; }
        [JsonPropertyName("Param1")]
        public long? CustomTemplateId { get; set; }
    }

    /// <summary>
    /// ExamId is a plain long, so an omitted Param0 binds as 0 and an explicit null throws.
    /// </summary>
    public class GetExamParams {
        public GetExamParams() { }
        [JsonPropertyName("Param0")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param1")]
        public string Category { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Three string slots; each is null when omitted.
    /// </summary>
    public class GetFileUploadParametersParams {
        public GetFileUploadParametersParams() { }
        [JsonPropertyName("Param0")]
        public string ImageContentType { get; set; }
        [JsonPropertyName("Param1")]
        public string ThumbContentType { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Two string slots, in the order category then patient id, which is the reverse of the
    /// patient-first order in GetImagesForDashboardParams.
    /// </summary>
    public class GetFirstExamParams {
        public GetFirstExamParams() { }
        [JsonPropertyName("Param0")]
        public string Category { get; set; }
        [JsonPropertyName("Param1")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// The two include flags default to false when their slots are omitted, and an omitted
    /// ToothNumbers gives null.
    /// </summary>
    public class GetImagesForDashboardParams {
        public GetImagesForDashboardParams() { }
        [JsonPropertyName("Param0")]
        public string PatientId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IncludeMouth { get; set; }
        [JsonPropertyName("Param2")]
        public bool IncludeTeeth { get; set; }
        [JsonPropertyName("Param3")]
        public int[] ToothNumbers { get; set; }
    }

    /// <summary>
    /// First and last name occupy Param0 and Param1 in that order; sending them swapped would bind
    /// silently, because both are strings.
    /// </summary>
    public class GetPatientsByFirstLastParams {
        public GetPatientsByFirstLastParams() { }
        [JsonPropertyName("Param0")]
        public string FirstName { get; set; }
        [JsonPropertyName("Param1")]
        public string LastName { get; set; }
    }

    /// <summary>
    /// Both slots are strings, so credential values must arrive as JSON strings, not as nested
    /// objects.
    /// </summary>
    public class SetAICredentialsParams {
        public SetAICredentialsParams() { }
        [JsonPropertyName("Param0")]
        public string Provider { get; set; }
        [JsonPropertyName("Param1")]
        public string Credentials { get; set; }
    }

    /// <summary>
    /// Unlike the nullable id in GetCustomTemplateOrdersParams, a JSON null for CustomTemplateId
    /// here throws, and omitting it gives 0.
    /// </summary>
    public class SetCustomTemplateIsHiddenParams {
        public SetCustomTemplateIsHiddenParams() { }
        [JsonPropertyName("Param0")]
        public long CustomTemplateId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// ExamDate is a non-nullable long, unlike the nullable AcquisitionDate, so a null date fails
    /// deserialization and an omitted one binds as 0.
    /// </summary>
    public class SetExamDateParams {
        public SetExamDateParams() { }
        [JsonPropertyName("Param0")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param1")]
        public long ExamDate { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// AnalysisId is a string even though the image id is numeric, so a bare JSON number in Param1
    /// is rejected under default options.
    /// </summary>
    public class SetExamImageAnalysisIdParams {
        public SetExamImageAnalysisIdParams() { }
        [JsonPropertyName("Param0")]
        public long ExamImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string AnalysisId { get; set; }
    }

    /// <summary>
    /// PatientId comes first here and the image id second, unlike most image setters in this
    /// namespace, which put PatientId last.
    /// </summary>
    public class SetExamImageCustomFilterLevelParams {
        public SetExamImageCustomFilterLevelParams() { }
        [JsonPropertyName("Param0")]
        public string PatientId { get; set; }
        [JsonPropertyName("Param1")]
        public long ExamImageId { get; set; }
        [JsonPropertyName("Param2")]
        public int FilterLevel { get; set; }
    }

    /// <summary>
    /// Grade is a string, and Comment may be null or omitted.
    /// </summary>
    public class SetExamImageGradeParams {
        public SetExamImageGradeParams() { }
        [JsonPropertyName("Param0")]
        public long ExamImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Grade { get; set; }
        [JsonPropertyName("Param2")]
        public string Comment { get; set; }
    }

    public class SetExamImageJustificationParams {
        public SetExamImageJustificationParams() { }
        [JsonPropertyName("Param0")]
        public long ExamImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Justification { get; set; }
    }

    /// <summary>
    /// Omitting Param1 leaves IsDeleted false, which a request cannot tell apart from an explicit
    /// false.
    /// </summary>
    public class SetExamIsDeletedParams {
        public SetExamIsDeletedParams() { }
        [JsonPropertyName("Param0")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsDeleted { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    public class SetExamNameParams {
        public SetExamNameParams() { }
        [JsonPropertyName("Param0")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Param1 takes a JSON array of longs. Param2 takes a nested JSON object that is deserialized
    /// into PatientData, and a JSON null there gives null.
    /// </summary>
    public class SetExamPatientParams {
        public SetExamPatientParams() { }
        [JsonPropertyName("Param0")]
        public long ExamId { get; set; }
        [JsonPropertyName("Param1")]
        public long[] AssociatedExamIds { get; set; }
        [JsonPropertyName("Param2")]
        public PatientData PatientData { get; set; }
    }

    /// <summary>
    /// Reassigns a list of exam ids to one patient id; an empty array binds as zero ids, not null.
    /// </summary>
    public class SetExamsPatientParams {
        public SetExamsPatientParams() { }
        [JsonPropertyName("Param0")]
        public long[] ExamIds { get; set; }
        [JsonPropertyName("Param1")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Carries fields similar to those in the add-image classes, but the flags, AdditionalRotation,
    /// Gamma and Contrast are non-nullable here, so an omitted slot binds as false or 0. Only
    /// CalibrationValue and CalibratedPixelSize still accept null.
    /// </summary>
    public class SetImageAdditionalDataParams {
        public SetImageAdditionalDataParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param2")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param3")]
        public short AdditionalRotation { get; set; }
        [JsonPropertyName("Param4")]
        public bool IsInverted { get; set; }
        [JsonPropertyName("Param5")]
        public double Gamma { get; set; }
        [JsonPropertyName("Param6")]
        public int Contrast { get; set; }
        [JsonPropertyName("Param7")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param8")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param9")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param10")]
        public double? CalibrationValue { get; set; }
        [JsonPropertyName("Param11")]
        public double? CalibratedPixelSize { get; set; }
        [JsonPropertyName("Param12")]
        public string PatientId { get; set; }
    }

    public class SetImageAnnotationsParams {
        public SetImageAnnotationsParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Both levels are shorts, so each must lie between -32768 and 32767, or deserialization
    /// throws.
    /// </summary>
    public class SetImageBlackWhiteLevelsParams {
        public SetImageBlackWhiteLevelsParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public short BlackLevel { get; set; }
        [JsonPropertyName("Param2")]
        public short WhiteLevel { get; set; }
        [JsonPropertyName("Param3")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// CalibrationValue and CalibratedPixelSize are non-nullable here, unlike in
    /// SetImageAdditionalDataParams, so null for either one throws.
    /// </summary>
    public class SetImageCalibrationParams {
        public SetImageCalibrationParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param2")]
        public double CalibrationValue { get; set; }
        [JsonPropertyName("Param3")]
        public double CalibratedPixelSize { get; set; }
        [JsonPropertyName("Param4")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Gamma is a double and Contrast is an int, so a fractional contrast such as 1.5 fails to
    /// bind.
    /// </summary>
    public class SetImageGammaContrastParams {
        public SetImageGammaContrastParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public double Gamma { get; set; }
        [JsonPropertyName("Param2")]
        public int Contrast { get; set; }
        [JsonPropertyName("Param3")]
        public string PatientId { get; set; }
    }

    public class SetImageIsDeletedParams {
        public SetImageIsDeletedParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsDeleted { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    public class SetImageIsHiddenParams {
        public SetImageIsHiddenParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public bool IsHidden { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    public class SetImageMeasurementsParams {
        public SetImageMeasurementsParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Puts IsFlipped at Param3 and IsMirrored at Param4, and has no Gamma or Contrast slots;
    /// PatientId sits last, at Param10.
    /// </summary>
    public class SetImageOneClickParams {
        public SetImageOneClickParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param2")]
        public string Filter { get; set; }
        [JsonPropertyName("Param3")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param4")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param5")]
        public short AdditionalRotation { get; set; }
        [JsonPropertyName("Param6")]
        public bool IsInverted { get; set; }
        [JsonPropertyName("Param7")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param8")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param9")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param10")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Toothnumbers follows the same null-versus-empty rules as the add-image classes.
    /// </summary>
    public class SetImageTeethParams {
        public SetImageTeethParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public int[] Toothnumbers { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    public class SetImageTemplateIndexParams {
        public SetImageTemplateIndexParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public int TemplateIndex { get; set; }
        [JsonPropertyName("Param2")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// IsMirrored (Param3) comes before IsFlipped (Param4), the reverse of SetImageOneClickParams.
    /// Both are bools, so a client that mixes up the two orders gets no error; the values simply
    /// land in the other property.
    /// </summary>
    public class SetImageTemplateIndexTransformParams {
        public SetImageTemplateIndexTransformParams() { }
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public int TemplateIndex { get; set; }
        [JsonPropertyName("Param2")]
        public string Rotation { get; set; }
        [JsonPropertyName("Param3")]
        public bool IsMirrored { get; set; }
        [JsonPropertyName("Param4")]
        public bool IsFlipped { get; set; }
        [JsonPropertyName("Param5")]
        public string Annotations { get; set; }
        [JsonPropertyName("Param6")]
        public string Measurements { get; set; }
        [JsonPropertyName("Param7")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param8")]
        public string PatientId { get; set; }
    }

    /// <summary>
    /// Each of the four slots takes a nested JSON object deserialized into its model type; any slot
    /// left out binds as null.
    /// </summary>
    public class SetPageDataParams {
        public SetPageDataParams() { }
        [JsonPropertyName("Param0")]
        public OrganizationData OrganizationData { get; set; }
        [JsonPropertyName("Param1")]
        public LocationData LocationData { get; set; }
        [JsonPropertyName("Param2")]
        public OnlineUserData OnlineUserData { get; set; }
        [JsonPropertyName("Param3")]
        public PatientData PatientData { get; set; }
    }

    /// <summary>
    /// Same shape as AddVolumeWorkupToDatabaseParams, except that Param0 is a VolumeWorkupId rather
    /// than an ExamImageId, so the two calls must not share a payload.
    /// </summary>
    public class SetVolumeWorkupParams {
        public SetVolumeWorkupParams() { }
        [JsonPropertyName("Param0")]
        public long VolumeWorkupId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string Workup { get; set; }
    }

    /// <summary>
    /// The id is a plain long, and the five string slots after it each bind as null when omitted.
    /// </summary>
    public class UpdateCustomTemplateParams {
        public UpdateCustomTemplateParams() { }
        [JsonPropertyName("Param0")]
        public long CustomTemplateId { get; set; }
        [JsonPropertyName("Param1")]
        public string Name { get; set; }
        [JsonPropertyName("Param2")]
        public string ProcedureCode { get; set; }
        [JsonPropertyName("Param3")]
        public string Category { get; set; }
        [JsonPropertyName("Param4")]
        public string ProcedureOptions { get; set; }
        [JsonPropertyName("Param5")]
        public string Template { get; set; }
    }
}
