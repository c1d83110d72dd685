/*
 * Serves page handlers that create, read and change patients, exams, exam images, templates,
 * favorite procedures and volume workups through static data-access types, answering with JSON, Ok
 * or Forbid. Most handlers run the same sequence: verify the session, turn a client patient or
 * provider id into an internal id, compare the target row's organization with the session
 * organization through a Check...Permission helper, write the change, then add an Audit row.
 * OnPostSetPageData stores the organization, location, user and timezone in SessionVariables, and
 * the other handlers read them from there. The EnableExternalIDs setting decides whether client
 * ids are internal numbers or external strings mapped through External* lookups.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet.Middleware;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using System.Reflection;
using static GalneZo.Common.Extensions;

namespace GalneZo.AspNet
{
    public partial class BasePageModel : PageModel
    {
        /// <summary>
        /// Receives a debug line at the start of each handler, a warning whenever a permission
        /// check fails, and the errors that OnPostAddAudit and OnPostGetAICredentials catch and
        /// swallow.
        /// </summary>
        protected readonly ILogger<BasePageModel> Logger;
        /// <summary>
        /// Read on demand rather than copied into fields. It supplies EnableExternalIDs,
        /// DeployMode, the AWS section, CountryCode, ToothNotation and the two external-auth URL
        /// settings, so every decision that depends on them is made fresh on each call.
        /// </summary>
        protected readonly IConfiguration Configuration;
        /// <summary>
        /// Per-session state that all handlers share. OrganizationId, LocationId, OnlineUserId and
        /// Timezone scope every permission check and every audit row. Within this class they are
        /// written only by SetPageDataExternal and SetPageDataInternal, at the end of
        /// OnPostSetPageData's work.
        /// </summary>
        protected readonly SessionVariables SessionVariables;

        /// <summary>
        /// Protected, so it runs only through derived page models, which pass in their own logger,
        /// configuration and session holder.
        /// </summary>
        protected BasePageModel(ILogger<BasePageModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
        {
            Logger = logger;
            Configuration = configuration;
            SessionVariables = sessionVariables;

            // Stores this instance in a static property so that ImageData constructors can call
            // GetImageSrc and GetThumbnailSrc without being given the page model. Because the
            // property is static, each new page model replaces the reference that every later
            // ImageData build uses.
            ImageData.BasePageModel = this;
        }

        /// <summary>
        /// A POST that names no specific handler lands here and gets 404, so a post does work only
        /// through the named OnPost... handlers below.
        /// </summary>
        public IActionResult OnPost()
        {
            return NotFound();
        }

        #region Database

        /// <summary>
        /// Records an audit entry that the client asks for. The session check sits outside the try
        /// block, so missing session values still throw. Anything after it that fails, such as an
        /// unknown action name or an unmapped patient id, is only logged, and the caller still
        /// receives 200 OK.
        /// </summary>
        protected IActionResult OnPostAddAudit(AddAuditParams methodParams)
        {
            Logger.LogDebug("AddAudit called.");

            if (SessionVariables.OrganizationId == null || SessionVariables.LocationId == null || SessionVariables.OnlineUserId == null || string.IsNullOrEmpty(SessionVariables.Timezone))
                throw new NullReferenceException();

            try
            {
                // Enum.Parse matches member names case-sensitively, so a lower-case name throws
                // and is caught below. A numeric string such as "3" is also accepted and cast to
                // AuditAction, even if no member has that value.
                AuditAction action = (AuditAction)Enum.Parse(typeof(AuditAction), methodParams.Action);

                // The casts unwrap the nullable session values, which the check above has already
                // shown to be non-null. The patient id goes through GetInternalPatientId, so it
                // must follow the EnableExternalIDs format.
                Audit.AddAudit((int)SessionVariables.OrganizationId, (int)SessionVariables.LocationId, (long)SessionVariables.OnlineUserId, GetInternalPatientId(methodParams.PatientId), action, SessionVariables.Timezone, methodParams.Description);
            }
            catch (Exception e)
            {
                Logger.LogError($"Error adding audit: {e}");
            }

            return Ok();
        }

        /// <summary>
        /// Creates a custom template owned by the session organization, location and user, and
        /// returns its new id as JSON. No Check...Permission call is made because nothing that
        /// already exists is referenced. The category must be an ExamCategory member name, or
        /// Enum.Parse throws before anything is written.
        /// </summary>
        protected IActionResult OnPostAddCustomTemplateToDatabase(AddCustomTemplateToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddCustomTemplateToDatabase called.");

            // Runs before the .Value reads on the nullable session fields below, which would throw
            // InvalidOperationException if any field were null.
            SessionVariables.VerifySession();

            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

            var customTemplateId = CustomTemplate.AddCustomTemplate(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, category, methodParams.Name, methodParams.ProcedureCode, methodParams.ProcedureOptions, methodParams.Template);

            return new JsonResult(customTemplateId);
        }

        /// <summary>
        /// Saves an ordering either for a custom template or for a built-in template, and returns
        /// the order id. The parsed Template value picks the overload: CUSTOM_FULL stores the order
        /// against the given custom template id, and any other Template member stores it against
        /// that built-in template.
        /// </summary>
        protected IActionResult OnPostAddCustomTemplateOrderToDatabase(AddCustomTemplateOrderToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddCustomTemplateOrderToDatabase called.");

            SessionVariables.VerifySession();

            // A null CustomTemplateId passes this check, because the nullable overload returns
            // true for null. That null is therefore caught separately below, only when CUSTOM_FULL
            // needs it.
            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);

            long customTemplateOrderId;
            if (template == Template.CUSTOM_FULL)
            {
                // CUSTOM_FULL cannot be stored without a custom template, so a null id here raises
                // NullReferenceException instead of returning a 4xx result.
                if (methodParams.CustomTemplateId == null)
                    throw new NullReferenceException();

                customTemplateOrderId = CustomTemplateOrder.AddCustomTemplateOrder(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.CustomTemplateId.Value, methodParams.Name, methodParams.CustomOrder);
            }
            else
            {
                customTemplateOrderId = CustomTemplateOrder.AddCustomTemplateOrder(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, template, methodParams.Name, methodParams.CustomOrder);
            }

            return new JsonResult(customTemplateOrderId);
        }

        /// <summary>
        /// Creates an exam for a patient and a provider, returns the new exam id, and audits it as
        /// EXAM_ADDED. All ids are converted, and every referenced row is checked against the
        /// session organization before Exam.AddExam runs, so a Forbid result leaves nothing
        /// written.
        /// </summary>
        protected IActionResult OnPostAddExamToDatabase(AddExamToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddExamToDatabase called.");

            SessionVariables.VerifySession();

            // Both names are parsed before any permission check. An unknown category or template
            // name therefore throws even when the caller would otherwise be forbidden.
            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);
            Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);
            // The conversion yields a nullable DateTime, so an exam can be stored without a date
            // when the client sends none.
            DateTime? examDate = methodParams.ExamDate.ToDateTimeFromEpochMilliseconds();
            // With external ids, the provider id string is looked up through ExternalProvider.
            // Otherwise it must parse as a long, or long.Parse throws FormatException.
            long providerId = IsUsingExternalIDs() ? ExternalProvider.GetInternalId(methodParams.ProviderId) : long.Parse(methodParams.ProviderId);
            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (!CheckProviderPermission(providerId))
                return Forbid();

            // Passes when no custom template is given. That is the normal case for exams built on
            // a built-in template.
            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            long examId = Exam.AddExam(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, providerId, patientId, category, methodParams.ProcedureCode, methodParams.CustomTemplateId, template, methodParams.ExamName, examDate, SessionVariables.Timezone);

            // The new id is placed in the audit text, for example "Exam added. ExamID: 42", so the
            // audit trail can be joined back to the exam.
            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_ADDED, SessionVariables.Timezone, $"Exam added. ExamID: {examId}");

            return new JsonResult(examId);
        }

        /// <summary>
        /// Adds a custom filter level row for an image and returns its id. This handler calls only
        /// the Add method, whereas OnPostSetExamImageCustomFilterLevel first looks for an existing
        /// row and updates it. This one writes no audit row.
        /// </summary>
        protected IActionResult OnPostAddExamImageCustomFilterLevel(AddExamImageCustomFilterLevelParams methodParams)
        {
            Logger.LogDebug("AddExamImageCustomFilterLevel called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            var examImageCustomFilterLevelId = ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.FilterLevel);

            return new JsonResult(examImageCustomFilterLevelId);
        }

        /// <summary>
        /// Adds a grade and comment for an image after the image's organization passes the check.
        /// The grade must be a Grade member name. Unlike OnPostSetExamImageGrade, this handler does
        /// not look for an existing grade, has no "U" removal case and writes no audit row.
        /// </summary>
        protected IActionResult OnPostAddExamImageGrade(AddExamImageGradeParams methodParams)
        {
            Logger.LogDebug("AddExamImageGrade called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            Grade grade = (Grade)Enum.Parse(typeof(Grade), methodParams.Grade);

            var examImageGradeId = ExamImageGrade.AddExamImageGrade(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, grade, methodParams.Comment);

            return new JsonResult(examImageGradeId);
        }

        /// <summary>
        /// Adds a justification text for an image after the organization check, and returns the new
        /// row id. It does not look for an existing row first; OnPostSetExamImageJustification
        /// handles the add, update and delete cases.
        /// </summary>
        protected IActionResult OnPostAddExamImageJustification(AddExamImageJustificationParams methodParams)
        {
            Logger.LogDebug("AddExamImageJustification called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            var examImageJustificationId = ExamImageJustification.AddExamImageJustification(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.Justification);

            return new JsonResult(examImageJustificationId);
        }

        /// <summary>
        /// Adds several favorite procedures from parallel arrays. Names, ProcedureCodes and
        /// CustomTemplateIds are read at the same index, so ProcedureCodes and CustomTemplateIds
        /// need at least as many entries as Names. Otherwise the insert loop throws
        /// IndexOutOfRangeException part-way through, after the earlier entries are stored.
        /// </summary>
        protected IActionResult OnPostAddFavoriteProceduresToDatabase(AddFavoriteProceduresToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddFavoriteProceduresToDatabase called.");

            SessionVariables.VerifySession();

            // Every template id is checked before any insert, so a single template from another
            // organization forbids the whole batch and nothing is written.
            for (var i = 0; i < methodParams.CustomTemplateIds.Length; i++)
            {
                if (!CheckCustomTemplatePermission(methodParams.CustomTemplateIds[i]))
                    return Forbid();
            }

            // The result follows Names by index. For example, three names return three new ids in
            // the same order, which lets the client pair each id with its entry.
            var favoriteProcedureIds = new long[methodParams.Names.Length];
            for (var i = 0; i < favoriteProcedureIds.Length; i++)
            {
                favoriteProcedureIds[i] = FavoriteProcedure.AddFavoriteProcedure(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.Names[i], methodParams.ProcedureCodes[i], methodParams.CustomTemplateIds[i]);
            }

            return new JsonResult(favoriteProcedureIds);
        }

        /// <summary>
        /// Single-entry form of the batch handler above. A null CustomTemplateId passes the check,
        /// so a favorite can be stored without a custom template.
        /// </summary>
        protected IActionResult OnPostAddFavoriteProcedureToDatabase(AddFavoriteProcedureToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddFavoriteProcedureToDatabase called.");

            SessionVariables.VerifySession();

            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            var favoriteProcedureId = FavoriteProcedure.AddFavoriteProcedure(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.Name, methodParams.ProcedureCode, methodParams.CustomTemplateId);

            return new JsonResult(favoriteProcedureId);
        }

        /// <summary>
        /// Creates a patient in the session organization from the client's fields, returns the new
        /// internal id, and audits PATIENT_ADDED against that id. No external-id mapping is written
        /// here, unlike the external branch of OnPostUpdatePatient.
        /// </summary>
        protected IActionResult OnPostAddPatientToDatabase(AddPatientToDatabaseMethodParams methodParams)
        {
            Logger.LogDebug("AddPatientToDatabase called.");

            SessionVariables.VerifySession();

            // Stored as a non-nullable DateTime, so the client must send a date of birth for the
            // conversion to produce a value.
            DateTime dateOfBirth = methodParams.DateOfBirth.ToDateTimeFromEpochMilliseconds();

            long newPatientId = Patient.AddPatient(SessionVariables.OrganizationId.Value, methodParams.FirstName, methodParams.MiddleName, methodParams.LastName, methodParams.PreferredName, methodParams.Title, methodParams.NameSuffix, methodParams.Gender, dateOfBirth);

            // The audit uses the id just returned by AddPatient, so it must follow the insert.
            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, newPatientId, AuditAction.PATIENT_ADDED, SessionVariables.Timezone, "Patient Added");

            return new JsonResult(newPatientId);
        }

        /// <summary>
        /// Registers an uploaded image and its thumbnail as an exam image, then applies and audits
        /// each optional adjustment the client sent. The base row is written and audited first
        /// because every later setter needs examImageId. Each adjustment is then a separate write
        /// with its own audit row, so a failure part-way leaves the image with only the earlier
        /// adjustments.
        /// </summary>
        protected IActionResult OnPostAddSingleImageToDatabase(AddSingleImageToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddSingleImageToDatabase called.");

            SessionVariables.VerifySession();

            // Every string field is parsed before any check or write. A malformed GUID or an
            // unknown enum name throws before anything is stored.
            Guid imageGuid = Guid.Parse(methodParams.ImageGuid);
            ImageCategory category = (ImageCategory)Enum.Parse(typeof(ImageCategory), methodParams.Category);
            AcquisitionDevice device = (AcquisitionDevice)Enum.Parse(typeof(AcquisitionDevice), methodParams.Device);
            Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
            Format imageContentType = methodParams.ImageContentType.FromContentTypeToFormat();
            Format thumbnailContentType = methodParams.ThumbContentType.FromContentTypeToFormat();
            Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);
            DateTime? date = methodParams.AcquisitionDate.ToDateTimeFromEpochMilliseconds();

            // The patient id is converted once and reused, so the permission check, the
            // on-premises path and every audit row below refer to the same internal id.
            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            string imagePath;
            string thumbPath;
            // The presence of an AWS configuration section selects cloud paths keyed by
            // organization id. Without that section, the paths are local and keyed by patient id.
            // Only the two relative paths come back through the out parameters; they are then
            // stored on the row.
            if (Configuration.GetSection("AWS").Exists()) // Cloud/Desktop
            {
                FileUploadMiddleware.GetRelativeCloudPaths(SessionVariables.OrganizationId.Value, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out imagePath, out thumbPath);
            }
            else // On Premises
            {
                FileUploadMiddleware.GetRelativeFilePaths(patientId, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out imagePath, out thumbPath);
            }

            // Flip, mirror, gamma and the other adjustments are not part of this insert. The
            // setters below apply them afterwards, and only when they differ from neutral.
            long examImageId = ExamImage.AddSingleExamImage(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, methodParams.ExamId, category, device, rotation, imageContentType, thumbnailContentType, filter, date, SessionVariables.Timezone, methodParams.Toothnumbers, methodParams.AcquisitionDeviceAttributes, imagePath, methodParams.ImageWidth, methodParams.ImageHeight, methodParams.ImageHash, thumbPath, methodParams.ThumbnailWidth, methodParams.ThumbnailHeight, methodParams.IsGrayscale);

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_ADDED, SessionVariables.Timezone, $"ExamImage added. ExamImageID: {examImageId}");

            // The transform is written only when all four fields are present and at least one
            // differs from neutral. Example: flipped false, mirrored false, rotation 0, inverted
            // true gives one write and one audit row. All four neutral gives nothing. If any one
            // field is missing, the block is skipped even when another field is set.
            if (methodParams.IsFlipped != null && methodParams.IsMirrored != null && methodParams.AdditionalRotation != null && methodParams.IsInverted != null)
            {
                if (methodParams.IsFlipped.Value || methodParams.IsMirrored.Value || methodParams.AdditionalRotation.Value != 0 || methodParams.IsInverted.Value)
                {
                    ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(examImageId, methodParams.IsFlipped.Value, methodParams.IsMirrored.Value, methodParams.AdditionalRotation.Value, methodParams.IsInverted.Value);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to flip: {methodParams.IsFlipped}, mirror: {methodParams.IsMirrored}, additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {examImageId}");
                }
            }

            if (methodParams.Gamma != null && methodParams.Contrast != null)
            {
                // Gamma 1 with contrast 0 counts as unchanged. Gamma is compared with
                // AlmostEquals, so a floating value very close to 1 still counts as neutral;
                // contrast is compared exactly. Example: gamma 1.2 with contrast 0 writes, and
                // gamma 1 with contrast 5 also writes.
                if (!methodParams.Gamma.Value.AlmostEquals(1) || methodParams.Contrast.Value != 0)
                {
                    ExamImage.SetGammaContrastForExamImage(examImageId, methodParams.Gamma.Value, methodParams.Contrast.Value);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {examImageId}");
                }
            }

            // A null string and an empty string both mean "no annotations". The measurements block
            // below follows the same rule.
            if (!string.IsNullOrEmpty(methodParams.Annotations))
            {
                ExamImage.SetAnnotationsForExamImage(examImageId, methodParams.Annotations);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {examImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.Measurements))
            {
                ExamImage.SetMeasurementsForExamImage(examImageId, methodParams.Measurements);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {examImageId}");
            }

            // Calibration needs all three parts. A line without a value or a pixel size is ignored
            // as a whole, not written in part.
            if (!string.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue != null && methodParams.CalibratedPixelSize != null)
            {
                ExamImage.SetCalibrationForExamImage(examImageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {examImageId}");
            }

            // The hidden and deleted flags are written whenever they are present, even when false.
            // So, unlike the adjustments above, a false value here still produces an audit row.
            if (methodParams.IsHidden != null)
            {
                ExamImage.SetIsHiddenForExamImage(examImageId, methodParams.IsHidden.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_HIDDEN_MODIFIED, SessionVariables.Timezone, $"ExamImage isHidden modified to {methodParams.IsHidden}. ExamImageID: {examImageId}");
            }

            if (methodParams.IsDeleted != null)
            {
                ExamImage.SetIsDeletedForExamImage(examImageId, methodParams.IsDeleted.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_DELETED_MODIFIED, SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {examImageId}");
            }

            return new JsonResult(examImageId);
        }

        /// <summary>
        /// Same flow as OnPostAddSingleImageToDatabase, for an image that fills one slot of a
        /// template exam. TemplateIndex is stored with the row. IsFlipped and IsMirrored are plain
        /// values passed straight into the insert, not optional adjustments applied afterwards.
        /// </summary>
        protected IActionResult OnPostAddTemplateImageToDatabase(AddTemplateImageToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddTemplateImageToDatabase called.");

            SessionVariables.VerifySession();

            Guid imageGuid = Guid.Parse(methodParams.ImageGuid);
            ImageCategory category = (ImageCategory)Enum.Parse(typeof(ImageCategory), methodParams.Category);
            AcquisitionDevice device = (AcquisitionDevice)Enum.Parse(typeof(AcquisitionDevice), methodParams.Device);
            Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
            Format imageContentType = methodParams.ImageContentType.FromContentTypeToFormat();
            Format thumbnailContentType = methodParams.ThumbContentType.FromContentTypeToFormat();
            Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);
            DateTime? date = methodParams.AcquisitionDate.ToDateTimeFromEpochMilliseconds();

            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            string imagePath;
            string thumbPath;
            if (Configuration.GetSection("AWS").Exists()) // Cloud/Desktop
            {
                FileUploadMiddleware.GetRelativeCloudPaths(SessionVariables.OrganizationId.Value, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out imagePath, out thumbPath);
            }
            else // On Premises
            {
                FileUploadMiddleware.GetRelativeFilePaths(patientId, imageGuid, methodParams.ImageContentType, methodParams.ThumbContentType, out imagePath, out thumbPath);
            }

            // The arguments are positional, and mirrored comes before flipped here, which is the
            // reverse of the SetFlipMirrorAdditionalRotationInvertForExamImage order below. Keep
            // the order in mind when editing either call.
            var examImageId = ExamImage.AddTemplateExamImage(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, methodParams.ExamId, category, device, rotation, methodParams.IsMirrored, methodParams.IsFlipped, imageContentType, thumbnailContentType, filter, date, SessionVariables.Timezone, methodParams.Toothnumbers, methodParams.AcquisitionDeviceAttributes, imagePath, methodParams.ImageWidth, methodParams.ImageHeight, methodParams.ImageHash, thumbPath, methodParams.ThumbnailWidth, methodParams.ThumbnailHeight, methodParams.TemplateIndex, methodParams.IsGrayscale);

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_ADDED, SessionVariables.Timezone, $"ExamImage added. ExamImageID: {examImageId}");

            // Flip and mirror were already stored by the insert, so this block is gated only on
            // inversion and extra rotation. It still passes flip and mirror because the setter
            // takes all four. Example: rotation 90 with inverted false writes once, and rotation 0
            // with inverted false skips.
            if (methodParams.AdditionalRotation != null && methodParams.IsInverted != null && (methodParams.IsInverted.Value || methodParams.AdditionalRotation.Value != 0))
            {
                ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(examImageId, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation.Value, methodParams.IsInverted.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {examImageId}");
            }

            if (methodParams.Gamma != null && methodParams.Contrast != null)
            {
                if (!methodParams.Gamma.Value.AlmostEquals(1) || methodParams.Contrast.Value != 0)
                {
                    ExamImage.SetGammaContrastForExamImage(examImageId, methodParams.Gamma.Value, methodParams.Contrast.Value);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {examImageId}");
                }
            }

            if (!string.IsNullOrEmpty(methodParams.Annotations))
            {
                ExamImage.SetAnnotationsForExamImage(examImageId, methodParams.Annotations);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {examImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.Measurements))
            {
                ExamImage.SetMeasurementsForExamImage(examImageId, methodParams.Measurements);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {examImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue != null && methodParams.CalibratedPixelSize != null)
            {
                ExamImage.SetCalibrationForExamImage(examImageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {examImageId}");
            }

            if (methodParams.IsHidden != null)
            {
                ExamImage.SetIsHiddenForExamImage(examImageId, methodParams.IsHidden.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_HIDDEN_MODIFIED, SessionVariables.Timezone, $"ExamImage isHidden modified to {methodParams.IsHidden}. ExamImageID: {examImageId}");
            }

            if (methodParams.IsDeleted != null)
            {
                ExamImage.SetIsDeletedForExamImage(examImageId, methodParams.IsDeleted.Value);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_DELETED_MODIFIED, SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {examImageId}");
            }

            return new JsonResult(examImageId);
        }

        /// <summary>
        /// Adds a named volume workup to an image after the image's organization passes the check,
        /// and returns the new workup id. No audit row is written.
        /// </summary>
        protected IActionResult OnPostAddVolumeWorkupToDatabase(AddVolumeWorkupToDatabaseParams methodParams)
        {
            Logger.LogDebug("AddVolumeWorkupToDatabase called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            var volumeWorkupId = VolumeWorkup.AddVolumeWorkup(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.Name, methodParams.Workup);

            return new JsonResult(volumeWorkupId);
        }

        /// <summary>
        /// Deletes a custom template order once its organization matches the session. No audit row
        /// is written for this removal.
        /// </summary>
        protected IActionResult OnPostDeleteCustomTemplateOrderFromDatabase(long customTemplateOrderId)
        {
            Logger.LogDebug("DeleteCustomTemplateOrderFromDatabase called.");

            if (!CheckCustomTemplateOrderPermission(customTemplateOrderId))
                return Forbid();

            CustomTemplateOrder.DeleteCustomTemplateOrder(customTemplateOrderId);

            return Ok();
        }

        /// <summary>
        /// Deletes one favorite procedure after the organization check. The same kind of deletion
        /// also happens as a side effect in OnPostSetCustomTemplateIsHidden.
        /// </summary>
        protected IActionResult OnPostDeleteFavoriteProcedureFromDatabase(long favoriteProcedureId)
        {
            Logger.LogDebug("DeleteFavoriteProcedureFromDatabase called.");

            if (!CheckFavoriteProcedurePermission(favoriteProcedureId))
                return Forbid();

            FavoriteProcedure.DeleteFavoriteProcedure(favoriteProcedureId);

            return Ok();
        }

        /// <summary>
        /// Deletes a volume workup after CheckWorkupPermission confirms its organization. That
        /// check uses the same lookup as CheckVolumeWorkupPermission.
        /// </summary>
        protected IActionResult OnPostDeleteVolumeWorkupFromDatabase(long workupId)
        {
            Logger.LogDebug("DeleteVolumeWorkupFromDatabase called.");

            SessionVariables.VerifySession();

            if (!CheckWorkupPermission(workupId))
                return Forbid();

            VolumeWorkup.DeleteVolumeWorkup(workupId);

            return Ok();
        }

        /// <summary>
        /// Lists every custom template of the session organization and builds one
        /// CustomTemplateData per id. No per-item permission check is needed because the query is
        /// already limited to the session organization.
        /// </summary>
        protected IActionResult OnPostGetAllCustomTemplates()
        {
            Logger.LogDebug("GetAllCustomTemplates called.");

            SessionVariables.VerifySession();

            long[] customTemplateIds = CustomTemplate.GetCustomTemplatesByOrganizationId(SessionVariables.OrganizationId.Value);

            // IsUsingExternalIDs sits inside the lambda, so the setting is read once per template,
            // not once per request.
            CustomTemplateData[] customTemplateDatas = customTemplateIds.Select(id => new CustomTemplateData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(customTemplateDatas);
        }

        /// <summary>
        /// Returns data for the exam's deleted images. The exam's organization is checked first,
        /// and the images are then read without per-image checks.
        /// </summary>
        protected IActionResult OnPostGetAllDeletedImages(long examId)
        {
            Logger.LogDebug("GetAllDeletedImages called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            long[] imageIds = ExamImage.GetDeletedExamImagesByExamId(examId);

            var deletedImageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(deletedImageData);
        }

        /// <summary>
        /// Lists a patient's exams as ViewExamData. The string id is converted twice: once inside
        /// CheckPatientPermission and once for the query.
        /// </summary>
        protected IActionResult OnPostGetAllExamsForView(string patientId)
        {
            Logger.LogDebug("GetAllExams called.");

            if (!CheckPatientPermission(patientId))
                return Forbid();

            long[] examIds = Exam.GetExamsByPatientId(GetInternalPatientId(patientId));

            var examDatas = examIds.Select(id => new ViewExamData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(examDatas);
        }

        /// <summary>
        /// Counterpart of OnPostGetAllDeletedImages for images flagged hidden.
        /// </summary>
        protected IActionResult OnPostGetAllHiddenImages(long examId)
        {
            Logger.LogDebug("GetAllHiddenImages called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            var imageIds = ExamImage.GetHiddenExamImagesByExamId(examId);

            var hiddenImageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(hiddenImageData);
        }

        /// <summary>
        /// Returns data for the exam's images as selected by GetExamImagesByExamId.
        /// OnPostGetNonDeletedImagesForExam and OnPostGetNonHiddenNonDeletedImagesForExam narrow
        /// the set further.
        /// </summary>
        protected IActionResult OnPostGetAllImages(long examId)
        {
            Logger.LogDebug("GetAllImages called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            long[] imageIds = ExamImage.GetExamImagesByExamId(examId);

            var imageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Returns the images for a patient's peek view, filtered by the given tooth numbers. The
        /// patient is converted once and checked before the query.
        /// </summary>
        protected IActionResult OnPostGetAllImagesForPeek(GetAllImagesParams methodParams)
        {
            Logger.LogDebug("OnPostGetAllImagesForPeek called.");

            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            long[] imageIds = ExamImage.GetPeekExamImagesForPatient(methodParams.ToothNumbers, patientId);

            // Filled by index, so the response keeps the order the query returned.
            var imagesData = new ImageData[imageIds.Length];

            for (int i = 0; i < imageIds.Length; i++)
            {
                imagesData[i] = new ImageData(imageIds[i], IsUsingExternalIDs());
            }

            return new JsonResult(imagesData);
        }


        /// <summary>
        /// Returns the AI provider and credentials held in the session, or JSON null when
        /// DeployMode is anything other than Imaging. A missing DeployMode setting counts as
        /// Imaging.
        /// </summary>
        protected IActionResult OnPostGetAICredentials()
        {
            Logger.LogDebug("GetAICredentials called.");

            DeployMode deployMode = Configuration.GetValue<DeployMode>(nameof(DeployMode), DeployMode.Imaging);
            AICredentials? aiCredentials = null;

            if (deployMode == DeployMode.Imaging)
            {
                try
                {
                    aiCredentials = new AICredentials
                    {
                        Provider = SessionVariables.AIProvider,
                        Credentials = SessionVariables.AICredentials
                    };

                    // An empty or null provider is reported as "None", so in Imaging mode the
                    // client gets a provider string instead of an empty value.
                    if (string.IsNullOrEmpty(aiCredentials.Provider))
                        aiCredentials.Provider = "None";
                }
                catch (Exception e)
                {
                    // If reading the session throws, the error is only logged. aiCredentials stays
                    // null because the object initializer never finished its assignment, and JSON
                    // null is returned.
                    Logger.LogError($"Error retrieving AI credentials from session: {e}");
                }
            }

            return new JsonResult(aiCredentials);
        }

        /// <summary>
        /// Returns the same list as OnPostGetAllCustomTemplates. It replaces VerifySession with an
        /// explicit null check that also requires LocationId, even though only the organization is
        /// used.
        /// </summary>
        protected IActionResult OnPostGetCustomTemplates()
        {
            Logger.LogDebug("GetCustomTemplates called.");

            if (SessionVariables.OrganizationId == null || SessionVariables.LocationId == null)
                throw new NullReferenceException();

            long[] customTemplateIds = CustomTemplate.GetCustomTemplatesByOrganizationId(SessionVariables.OrganizationId.Value);

            CustomTemplateData[] customTemplateDatas = customTemplateIds.Select(id => new CustomTemplateData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(customTemplateDatas);
        }

        /// <summary>
        /// Returns one custom template's data after confirming that the template belongs to the
        /// session organization. A null session organization or location throws before the check.
        /// </summary>
        protected IActionResult OnPostGetCustomTemplate(long customTemplateId)
        {
            Logger.LogDebug("GetCustomTemplate called.");

            if (SessionVariables.OrganizationId == null || SessionVariables.LocationId == null)
                throw new NullReferenceException();

            if (!CheckCustomTemplatePermission(customTemplateId))
                return Forbid();

            CustomTemplateData customTemplateData = new CustomTemplateData(customTemplateId, IsUsingExternalIDs());

            return new JsonResult(customTemplateData);
        }

        /// <summary>
        /// Organization-wide list of custom template orders. The query is already scoped by the
        /// session organization, so no per-item check is made.
        /// </summary>
        protected IActionResult OnPostGetCustomTemplateOrders()
        {
            Logger.LogDebug("GetCustomTemplateOrders called.");

            if (SessionVariables.OrganizationId == null)
                throw new NullReferenceException();

            long[] customTemplateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByOrganizationId(SessionVariables.OrganizationId.Value);

            CustomTemplateOrderData[] customTemplateOrderDatas = customTemplateOrderIds.Select(id => new CustomTemplateOrderData(id)).ToArray();

            return new JsonResult(customTemplateOrderDatas);
        }

        /// <summary>
        /// Location-scoped variant. CUSTOM_FULL looks up orders by the given custom template id,
        /// and any other Template member looks them up by the built-in template. This mirrors how
        /// OnPostAddCustomTemplateOrderToDatabase stores them.
        /// </summary>
        protected IActionResult OnPostGetCustomTemplateOrders(GetCustomTemplateOrdersParams methodParams)
        {
            Logger.LogDebug("GetCustomTemplateOrders called.");

            SessionVariables.VerifySession();

            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            Template template = (Template)Enum.Parse(typeof(Template), methodParams.Template);

            long[] customTemplateOrderIds;
            if (template == Template.CUSTOM_FULL)
            {
                // A null id passes the permission check above, so CUSTOM_FULL needs this separate
                // guard.
                if (methodParams.CustomTemplateId == null)
                    throw new NullReferenceException();

                customTemplateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(SessionVariables.LocationId.Value, methodParams.CustomTemplateId.Value);
            }
            else
            {
                customTemplateOrderIds = CustomTemplateOrder.GetCustomTemplateOrdersByLocationId(SessionVariables.LocationId.Value, template);
            }

            CustomTemplateOrderData[] customTemplateOrderDatas = customTemplateOrderIds.Select(id => new CustomTemplateOrderData(id)).ToArray();

            return new JsonResult(customTemplateOrderDatas);
        }

        /// <summary>
        /// Returns DataStore.DatabaseRevision as JSON and reads nothing from the session.
        /// </summary>
        protected IActionResult OnPostGetDatabaseRevision()
        {
            Logger.LogDebug("GetDatabaseRevision called.");

            return new JsonResult(DataStore.DatabaseRevision);
        }

        /// <summary>
        /// Returns JSON null when the image has no custom filter level, and otherwise the level's
        /// data. DoesExamImageCustomFilterLevelExist both tests for the row and hands back its id
        /// through the out parameter.
        /// </summary>
        protected IActionResult OnPostGetExamImageCustomFilterLevel(long examImageId)
        {
            Logger.LogDebug("GetExamImageCustomFilterLevel called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            if (!ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(examImageId, out long examImageCustomFilterLevelId))
                return new JsonResult(null);

            ExamImageCustomFilterLevelData examImageCustomFilterLevelData = new ExamImageCustomFilterLevelData(examImageCustomFilterLevelId);

            return new JsonResult(examImageCustomFilterLevelData);
        }

        /// <summary>
        /// Same pattern as the filter-level getter, written as a conditional expression. A missing
        /// grade becomes JSON null.
        /// </summary>
        protected IActionResult OnPostGetExamImageGrade(long examImageId)
        {
            Logger.LogDebug("GetExamImageGrade called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            var examImageGradeData = ExamImageGrade.DoesExamImageGradeExist(examImageId, out long examImageGradeId)
                ? new ExamImageGradeData(examImageGradeId)
                : null;

            return new JsonResult(examImageGradeData);
        }

        /// <summary>
        /// Returns the justification text itself, or JSON null when none exists. The existence
        /// check and the read are two separate calls keyed by the image id.
        /// </summary>
        protected IActionResult OnPostGetExamImageJustification(long examImageId)
        {
            Logger.LogDebug("GetExamImageJustification called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            string? justification = null;
            if (ExamImageJustification.DoesExamImageJustificationExist(examImageId))
            {
                justification = ExamImageJustification.GetExamImageJustification(examImageId);
            }

            return new JsonResult(justification);
        }

        /// <summary>
        /// Returns the analysis id stored on the image after the organization check. No session
        /// verification precedes the check, so a null session organization surfaces as the check's
        /// NullReferenceException.
        /// </summary>
        protected IActionResult OnPostGetExamImageAnalysisId(long examImageId)
        {
            Logger.LogDebug("GetImageAnalysisId called.");

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            string analysisId = ExamImage.GetAnalysisIdForExamImage(examImageId);

            return new JsonResult(analysisId);
        }

        /// <summary>
        /// Resolves the image's stored path through GetImageSrc. The path is nullable, and
        /// GetImageSrc receives it unchanged.
        /// </summary>
        protected IActionResult OnPostGetExamImageSrc(long examImageId)
        {
            Logger.LogDebug("GetExamImageSrc called.");

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            string? imagePath = ExamImage.GetExamImagePathByExamImageId(examImageId);

            var src = GetImageSrc(examImageId, imagePath);

            return new JsonResult(src);
        }

        /// <summary>
        /// Returns the same image set as OnPostGetAllImages, built with an explicit loop instead of
        /// Select.
        /// </summary>
        protected IActionResult OnPostGetExamImages(long examId)
        {
            Logger.LogDebug("GetExamImages called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            var imageIds = ExamImage.GetExamImagesByExamId(examId);

            var imageData = new ImageData[imageIds.Length];

            for (int i = 0; i < imageIds.Length; i++)
            {
                imageData[i] = new ImageData(imageIds[i], IsUsingExternalIDs());
            }

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Returns the justification as an ExamImageJustificationData object, or JSON null. It uses
        /// the overload of the existence check that hands back the row id, where
        /// OnPostGetExamImageJustification returns only the text.
        /// </summary>
        protected IActionResult OnPostGetExtractExamImageJustification(long examImageId)
        {
            Logger.LogDebug("GetExamImageJustification called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            ExamImageJustificationData? examImageJustificationData = null;
            if (ExamImageJustification.DoesExamImageJustificationExist(examImageId, out long examImageJustificationId))
            {
                examImageJustificationData = new ExamImageJustificationData(examImageJustificationId);
            }

            return new JsonResult(examImageJustificationData);
        }

        /// <summary>
        /// Flattens each exam into ExtractExamData. Enums become their member names and the exam
        /// date goes through ToEpochMilliseconds. The ids stay internal whatever EnableExternalIDs
        /// says, unlike the ExamData types built elsewhere.
        /// </summary>
        protected IActionResult OnPostGetExtractExams(string patientId)
        {
            Logger.LogDebug("GetExtractExams called.");

            long internalPatientId = GetInternalPatientId(patientId);

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            long[] examIds = Exam.GetExamsByPatientId(internalPatientId);

            var examsData = new ExtractExamData[examIds.Length];
            for (int i = 0; i < examIds.Length; i++)
            {
                // One Exam load per id. The data object is filled field by field instead of
                // through a data-class constructor.
                Exam exam = new Exam(examIds[i]);
                ExtractExamData examData = new ExtractExamData
                {
                    ExamId = exam.ExamId,
                    OrganizationId = exam.OrganizationId,
                    OnlineUserId = exam.OnlineUserId,
                    ProviderId = exam.ProviderId,
                    PatientId = exam.PatientId,
                    CustomTemplateId = exam.CustomTemplateId,
                    Category = exam.ExamCategory.ToString(),
                    ProcedureCode = exam.ProcedureCode,
                    Template = exam.Template.ToString(),
                    Name = exam.Name,
                    ExamDate = exam.ExamDate.ToEpochMilliseconds(),
                    IsDeleted = exam.IsDeleted,
                };

                examsData[i] = examData;
            }

            return new JsonResult(examsData);
        }

        /// <summary>
        /// Returns the favorite procedures of the session location, while the Extract variant below
        /// covers the whole organization.
        /// </summary>
        protected IActionResult OnPostGetFavoriteProcedures()
        {
            Logger.LogDebug("GetFavoriteProcedures called.");

            SessionVariables.VerifySession();

            long[] favoriteProcedureIds = FavoriteProcedure.GetFavoriteProceduresByLocationId(SessionVariables.LocationId.Value);

            FavoriteProcedureData[] favoriteProcedureDatas = favoriteProcedureIds.Select(id => new FavoriteProcedureData(id)).ToArray();

            return new JsonResult(favoriteProcedureDatas);
        }

        /// <summary>
        /// Organization-wide list of favorites. It uses an explicit null check on OrganizationId
        /// only, instead of VerifySession.
        /// </summary>
        protected IActionResult OnPostGetFavoriteProceduresExtract()
        {
            Logger.LogDebug("GetFavoriteProcedures called.");

            if (SessionVariables.OrganizationId == null)
                throw new NullReferenceException();

            var favoriteProcedureIds = FavoriteProcedure.GetFavoriteProceduresByOrganizationId(SessionVariables.OrganizationId.Value);

            FavoriteProcedureData[] favoriteProcedureDatas = favoriteProcedureIds.Select(id => new FavoriteProcedureData(id)).ToArray();

            return new JsonResult(favoriteProcedureDatas);
        }

        /// <summary>
        /// Opens exam navigation for one category. Index 0 of the returned list is treated as the
        /// newest exam, which is why HasNewerExams is false here. OnPostGetNextExam and
        /// OnPostGetPreviousExam then step through the same list.
        /// </summary>
        protected IActionResult OnPostGetFirstExam(GetFirstExamParams methodParams)
        {
            Logger.LogDebug("GetFirstExam called.");

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

            long[] examIds = Exam.GetExamsByPatientId(GetInternalPatientId(methodParams.PatientId), category);

            // With no exams in the category, the client gets an empty ExamData carrying only the
            // requested category, not an error.
            if (examIds.Length == 0)
                return new JsonResult(new ExamData { Category = methodParams.Category });

            // Example: ids [30, 20, 10] return exam 30 with HasOlderExams true. A single exam
            // returns it with HasOlderExams false.
            return new JsonResult(new OverviewExamData(examIds[0], IsUsingExternalIDs()) { HasOlderExams = examIds.Length > 1, HasNewerExams = false });
        }

        /// <summary>
        /// Checks each id inside the loop, so one image from another organization anywhere in the
        /// list forbids the whole response, and the items already built are discarded.
        /// </summary>
        protected IActionResult OnPostGetImagesByImagesId(long[] imageIds)
        {
            Logger.LogDebug("GetImagesByImageId called.");

            var imageDatas = new ImageData[imageIds.Length];
            for (int i = 0; i < imageIds.Length; i++)
            {
                if (!CheckExamImagePermission(imageIds[i]))
                    return Forbid();

                imageDatas[i] = new ImageData(imageIds[i], IsUsingExternalIDs());
            }

            return new JsonResult(imageDatas);
        }

        /// <summary>
        /// Returns data for every image that GetImagesByPatientId finds for the patient, after the
        /// patient check.
        /// </summary>
        protected IActionResult OnPostGetImagesByPatientId(string patientId)
        {
            Logger.LogDebug("GetImagesByPatientId called.");

            if (!CheckPatientPermission(patientId))
                return Forbid();

            long[] imageIds = ExamImage.GetImagesByPatientId(GetInternalPatientId(patientId));

            var imageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Builds the image list for a patient dashboard from three sources: today's images,
        /// mouth-related images and images tied to the given teeth. When every source is requested,
        /// it swaps in a single all-images query.
        /// </summary>
        protected IActionResult OnPostGetImagesForDashboard(GetImagesForDashboardParams methodParams)
        {
            Logger.LogDebug("GetImagesForDashboard called.");

            // Asking for teeth with no tooth numbers would select nothing, so the flag is cleared.
            // This changes methodParams for the rest of the method.
            if (methodParams.IncludeTeeth && methodParams.ToothNumbers.Length == 0)
            {
                Logger.LogWarning($"Dashboard images retrieval set to include teeth but no teeth passed.");
                methodParams.IncludeTeeth = false;
            }

            long[] imageIds;

            // A list with exactly 52 entries counts as all teeth. The entries themselves are not
            // inspected, only the count.
            bool hasAllTeeth = methodParams.ToothNumbers.Length == 52;
            // Example: mouth true, teeth true and 52 numbers takes the single
            // GetDashboardAllImagesForPatient query. Mouth false with 52 numbers still uses the
            // three-part union below.
            bool includeAll = methodParams.IncludeMouth && methodParams.IncludeTeeth && hasAllTeeth;

            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (includeAll)
            {
                imageIds = ExamImage.GetDashboardAllImagesForPatient(patientId);
            }
            else
            {
                var todayIds = ExamImage.GetDashboardTodayImagesForPatient(patientId);
                var mouthIds = methodParams.IncludeMouth ? ExamImage.GetDashboardMouthRelatedImagesForPatient(patientId) : Array.Empty<long>();
                var teethIds = methodParams.IncludeTeeth ? ExamImage.GetDashboardTeethRelatedImagesForPatient(patientId, methodParams.ToothNumbers) : Array.Empty<long>();

                // Union removes duplicates and keeps first-seen order. Example: today [5, 7],
                // mouth [7, 9], teeth [9, 11] gives [5, 7, 9, 11]. Today's images are always
                // included, even when both flags are false.
                imageIds = todayIds.Union(mouthIds).Union(teethIds).ToArray();
            }

            var imageData = new ImageData[imageIds.Length];
            for (int i = 0; i < imageIds.Length; i++)
            {
                imageData[i] = new ImageData(imageIds[i], IsUsingExternalIDs());
            }

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Maps an external patient id to the internal one after the patient check. It calls
        /// ExternalPatient directly, regardless of the EnableExternalIDs setting.
        /// </summary>
        protected IActionResult OnPostGetInternalPatientId(string externalId)
        {
            Logger.LogDebug("GetInternalPatientId called.");

            SessionVariables.VerifySession();

            if (!CheckPatientPermission(externalId))
                return Forbid();

            long patientId = ExternalPatient.GetInternalId(externalId);

            return new JsonResult(patientId);
        }

        /// <summary>
        /// Steps one exam further along the category list, toward older exams by the
        /// HasOlder/HasNewer convention used here, and wraps from the last exam back to the first.
        /// </summary>
        protected IActionResult OnPostGetNextExam(GetExamParams methodParams)
        {
            Logger.LogDebug("GetNextExam called.");

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

            long[] examIds = Exam.GetExamsByPatientId(GetInternalPatientId(methodParams.PatientId), category);

            if (examIds.Length == 0)
                return new JsonResult(new ExamData { Category = methodParams.Category });

            // Array.IndexOf returns -1 when ExamId is not in this category's list. The step below
            // then turns -1 into 0, so an unknown exam yields the first exam.
            int currentExamIndex = Array.IndexOf(examIds, methodParams.ExamId);
            // Example with ids [30, 20, 10]: current 20 is at index 1 and moves to index 2, which
            // is exam 10, with HasOlderExams false and HasNewerExams true. Current 10 is at the
            // last index and wraps to index 0.
            if (currentExamIndex < examIds.Length - 1)
                currentExamIndex++;
            else
                currentExamIndex = 0;

            return new JsonResult(new OverviewExamData(examIds[currentExamIndex], IsUsingExternalIDs()) { HasOlderExams = currentExamIndex < (examIds.Length - 1), HasNewerExams = currentExamIndex > 0 });
        }

        /// <summary>
        /// Returns data only for the exam's images that are not flagged deleted, checked by the
        /// exam's organization.
        /// </summary>
        protected IActionResult OnPostGetNonDeletedImagesForExam(long examId)
        {
            Logger.LogDebug("GetNonDeletedImagesForExam called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            var imageIds = ExamImage.GetNonDeletedExamImagesByExamId(examId);

            var imageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Lists the patient's exams that can be attached to a claim. The selection itself is made
        /// by GetAttachableExamsByPatientId.
        /// </summary>
        protected IActionResult OnPostGetNonHiddenExamsForClaimAttachment(string patientId)
        {
            Logger.LogDebug("GetNonHiddenExams called.");

            long internalPatientId = GetInternalPatientId(patientId);

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            long[] examIds = Exam.GetAttachableExamsByPatientId(internalPatientId);

            var examDatas = examIds.Select(id => new ExamData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(examDatas);
        }

        /// <summary>
        /// Returns the patient's non-hidden exams as ViewExamData. GetInternalPatientId runs twice,
        /// so with external ids the mapping lookup happens twice.
        /// </summary>
        protected IActionResult OnPostGetNonHiddenExamsForView(string patientId)
        {
            Logger.LogDebug("GetNonHiddenExams called.");

            if (!CheckPatientPermission(GetInternalPatientId(patientId)))
                return Forbid();

            long[] examIds = Exam.GetNonHiddenExamsByPatientId(GetInternalPatientId(patientId));

            var examDatas = examIds.Select(id => new ViewExamData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(examDatas);
        }

        /// <summary>
        /// Builds ChartExamData from a fully loaded Exam for each non-hidden exam, one load per
        /// exam.
        /// </summary>
        protected IActionResult OnPostGetNonHiddenExamsForPeek(string patientId)
        {
            Logger.LogDebug("OnPostGetNonHiddenExamsForPeek called.");

            long internalPatientId = GetInternalPatientId(patientId);

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            long[] examIds = Exam.GetNonHiddenExamsByPatientId(internalPatientId);

            var examsData = new ChartExamData[examIds.Length];
            for (int i = 0; i < examIds.Length; i++)
            {
                Exam exam = new Exam(examIds[i]);
                examsData[i] = new ChartExamData(exam, IsUsingExternalIDs());
            }

            return new JsonResult(examsData);
        }

        /// <summary>
        /// Returns data only for images that are neither hidden nor deleted, the narrowest of the
        /// per-exam image lists.
        /// </summary>
        protected IActionResult OnPostGetNonHiddenNonDeletedImagesForExam(long examId)
        {

            Logger.LogDebug("GetNonHiddenNonDeletedImagesForExam called.");

            if (!CheckExamPermission(examId))
                return Forbid();

            var imageIds = ExamImage.GetNonHiddenNonDeletedExamImagesByExamId(examId);

            var imageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Returns the patient's data, or an empty PatientData with a null PatientId when the
        /// patient does not exist. The permission check applies only to existing patients, since
        /// there is no row to compare for a missing one.
        /// </summary>
        protected IActionResult OnPostGetPatient(string patientId)
        {
            Logger.LogDebug("GetPatient called.");

            long internalPatientId = GetInternalPatientId(patientId);

            if (Patient.DoesPatientExist(internalPatientId) && !CheckPatientPermission(internalPatientId))
                return Forbid();

            PatientData patientData;
            if (!Patient.DoesPatientExist(internalPatientId))
            {
                patientData = new PatientData();
                // null! silences the nullable warning. The client reads a null PatientId as
                // "patient not found".
                patientData.PatientId = null!;
            }
            else
            {
                patientData = new PatientData(internalPatientId, IsUsingExternalIDs());
            }

            return new JsonResult(patientData);
        }

        /// <summary>
        /// Returns only the patient's non-hidden exams, as ExamData.
        /// </summary>
        protected IActionResult OnPostGetPatientExams(string patientId)
        {
            Logger.LogDebug("GetPatientExams called.");

            if (!CheckPatientPermission(patientId))
                return Forbid();

            long[] examIds = Exam.GetNonHiddenExamsByPatientId(GetInternalPatientId(patientId));

            var examDatas = examIds.Select(id => new ExamData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(examDatas);
        }

        /// <summary>
        /// Takes an internal numeric patient id and returns its external id string, the reverse of
        /// OnPostGetInternalPatientId.
        /// </summary>
        protected IActionResult OnPostGetPatientExternalId(long patientId)
        {
            Logger.LogDebug("GetPatientExternalId called.");

            SessionVariables.VerifySession();

            if (!CheckPatientPermission(patientId))
                return Forbid();

            var externalId = ExternalPatient.GetExternalId(patientId);

            return new JsonResult(externalId);
        }

        /// <summary>
        /// The input strings are internal ids, parsed with long.Parse whatever the
        /// EnableExternalIDs setting says, so a non-numeric entry throws FormatException. The first
        /// id that fails the check forbids the whole response.
        /// </summary>
        protected IActionResult OnPostGetPatientExternalIds(string[] patientIds)
        {
            Logger.LogDebug("GetPatientExternalIds called.");

            // Output slot i holds the external id of input i, so the client can pair them by
            // position.
            var externalIds = new string[patientIds.Length];
            for (var i = 0; i < patientIds.Length; i++)
            {
                if (!CheckPatientPermission(long.Parse(patientIds[i])))
                    return Forbid();

                externalIds[i] = ExternalPatient.GetExternalId(long.Parse(patientIds[i]));
            }

            return new JsonResult(externalIds);
        }

        protected IActionResult OnPostGetPatientImages(string patientId)
        {
            Logger.LogDebug("GetPatientImages called.");

            if (!CheckPatientPermission(patientId))
                return Forbid();

            long[] imageIds = ExamImage.GetNonDeletedExamImagesByPatientId(GetInternalPatientId(patientId));

            var imageData = imageIds.Select(id => new ImageData(id, IsUsingExternalIDs())).ToArray();

            return new JsonResult(imageData);
        }

        /// <summary>
        /// Returns whatever GetPatientsByOrganizationId yields for the session organization,
        /// serialized as is, with no per-patient conversion.
        /// </summary>
        protected IActionResult OnPostGetPatients()
        {
            Logger.LogDebug("GetPatients called.");

            if (SessionVariables.OrganizationId == null)
                throw new NullReferenceException();

            return new JsonResult(Patient.GetPatientsByOrganizationId(SessionVariables.OrganizationId.Value));
        }

        /// <summary>
        /// Returns a jagged array that follows the input by index. For example, inputs ["a", "b"]
        /// give [[a's exam ids], [b's exam ids]]. The first patient from another organization
        /// forbids the whole response.
        /// </summary>
        protected IActionResult OnPostGetPatientsExamIds(string[] patientIds)
        {
            Logger.LogDebug("GetPatientsExamIds called.");

            var examIds = new long[patientIds.Length][];
            for (var i = 0; i < patientIds.Length; i++)
            {
                var internalPatientId = GetInternalPatientId(patientIds[i]);

                if (!CheckPatientPermission(internalPatientId))
                    return Forbid();

                examIds[i] = Exam.GetExamsByPatientId(internalPatientId);
            }

            return new JsonResult(examIds);
        }

        /// <summary>
        /// Same shape as OnPostGetPatientsExamIds, listing only non-hidden exams.
        /// </summary>
        protected IActionResult OnPostGetPatientsNonHiddenExamIds(string[] patientIds)
        {
            Logger.LogDebug("GetPatientsNonHiddenExamIds called.");

            var examIds = new long[patientIds.Length][];
            for (var i = 0; i < patientIds.Length; i++)
            {
                var internalPatientId = GetInternalPatientId(patientIds[i]);

                if (!CheckPatientPermission(internalPatientId))
                    return Forbid();

                examIds[i] = Exam.GetNonHiddenExamsByPatientId(internalPatientId);
            }

            return new JsonResult(examIds);
        }

        /// <summary>
        /// Steps toward newer exams, to a lower index, and wraps from the first exam to the last.
        /// The flags are computed the same way as in OnPostGetNextExam.
        /// </summary>
        protected IActionResult OnPostGetPreviousExam(GetExamParams methodParams)
        {
            Logger.LogDebug("GetPreviousExam called.");

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

            long[] examIds = Exam.GetExamsByPatientId(GetInternalPatientId(methodParams.PatientId), category);

            if (examIds.Length == 0)
                return new JsonResult(new ExamData { Category = methodParams.Category });

            // IndexOf gives -1 for an unknown exam, and -1 is not above 0, so that case lands on
            // the last index. Example with ids [30, 20, 10]: current 20 moves to 30, and current
            // 30 wraps to 10.
            int currentExamIndex = Array.IndexOf(examIds, methodParams.ExamId);
            if (currentExamIndex > 0)
                currentExamIndex--;
            else
                currentExamIndex = examIds.Length - 1;

            return new JsonResult(new OverviewExamData(examIds[currentExamIndex], IsUsingExternalIDs()) { HasOlderExams = currentExamIndex < (examIds.Length - 1), HasNewerExams = currentExamIndex > 0 });
        }

        /// <summary>
        /// Returns the image's volume workups. Each one is loaded and copied into VolumeWorkupData
        /// by hand, keeping only its id, name and workup content.
        /// </summary>
        protected IActionResult OnPostGetVolumeWorkups(long examImageId)
        {
            Logger.LogDebug("GetVolumeWorkups called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(examImageId))
                return Forbid();

            long[] volumeWorkupIds = VolumeWorkup.GetVolumeWorkupsByExamImageId(examImageId);

            var volumeWorkupDatas = new VolumeWorkupData[volumeWorkupIds.Length];
            for (int i = 0; i < volumeWorkupIds.Length; i++)
            {
                VolumeWorkup volumeWorkup = new VolumeWorkup(volumeWorkupIds[i]);
                volumeWorkupDatas[i] = new VolumeWorkupData { VolumeWorkupId = volumeWorkup.VolumeWorkupId, Name = volumeWorkup.Name, Workup = volumeWorkup.Workup };
            }

            return new JsonResult(volumeWorkupDatas);
        }

        /// <summary>
        /// Sets or clears a custom template's hidden flag. Hiding also deletes every favorite
        /// procedure that refers to the template, and unhiding does not bring those favorites back.
        /// No audit row is written.
        /// </summary>
        protected IActionResult OnPostSetCustomTemplateIsHidden(SetCustomTemplateIsHiddenParams methodParams)
        {
            Logger.LogDebug("SetCustomTemplateIsHidden called.");

            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            CustomTemplate.SetIsHiddenForCustomTemplate(methodParams.CustomTemplateId, methodParams.IsHidden);

            if (methodParams.IsHidden)
            {
                long[] favoriteProcedureIds = FavoriteProcedure.GetFavoriteProceduresByCustomTemplateId(methodParams.CustomTemplateId);
                foreach (var favoriteProcedureId in favoriteProcedureIds)
                {
                    FavoriteProcedure.DeleteFavoriteProcedure(favoriteProcedureId);
                }
            }

            return Ok();
        }

        /// <summary>
        /// Changes an exam's date and copies that date to every image of the exam, writing one
        /// audit row for the exam and one per image.
        /// </summary>
        protected IActionResult OnPostSetExamDate(SetExamDateParams methodParams)
        {
            Logger.LogDebug("SetExamDate called.");

            SessionVariables.VerifySession();

            // Converted once, so the exam and all its images receive the same DateTime value.
            DateTime examDate = methodParams.ExamDate.ToDateTimeFromEpochMilliseconds();
            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            Exam.SetExamDate(methodParams.ExamId, examDate);

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_DATE_MODIFIED, SessionVariables.Timezone, $"Exam date is modified. ExamID: {methodParams.ExamId} New ExamDate {methodParams.ExamDate}");

            // After this loop the images carry the exam's date as their acquisition date,
            // replacing whatever dates they were acquired with.
            long[] examImagesIds = ExamImage.GetExamImagesByExamId(methodParams.ExamId);

            foreach (var examImageId in examImagesIds)
            {
                ExamImage.SetAcquisitionDate(examImageId, examDate);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage acquisition date is modified. ExamImageID: {examImageId} New AcquisitionDate {methodParams.ExamDate}");
            }

            return Ok();
        }

        /// <summary>
        /// Stores an analysis id on an image after the organization check. No audit row is written.
        /// </summary>
        protected IActionResult OnPostSetExamImageAnalysisId(SetExamImageAnalysisIdParams methodParams)
        {
            Logger.LogDebug("SetImageAnalysisId called.");

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            ExamImage.SetAnalysisIdForExamImage(methodParams.ExamImageId, methodParams.AnalysisId);

            return Ok();
        }

        /// <summary>
        /// Creates or updates an image's custom filter level, depending on whether a row exists,
        /// and audits either way. The patient id only scopes the audit and the patient check; it is
        /// not used to locate the row.
        /// </summary>
        protected IActionResult OnPostSetExamImageCustomFilterLevel(SetExamImageCustomFilterLevelParams methodParams)
        {
            Logger.LogDebug("SetExamImageCustomFilterLevel called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(methodParams.ExamImageId, out long examImageCustomFilterLevelId))
            {
                ExamImageCustomFilterLevel.UpdateExamImageCustomFilterLevel(examImageCustomFilterLevelId, methodParams.FilterLevel);
            }
            else
            {
                ExamImageCustomFilterLevel.AddExamImageCustomFilterLevel(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.FilterLevel);
            }

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"Exam image modified to custom filter level: {methodParams.FilterLevel}. ExamImageID: {methodParams.ExamImageId}");

            return Ok();
        }

        /// <summary>
        /// Reconciles the image's justification with the client value. If a row exists, a null
        /// value deletes it and any other value, including an empty string, updates it. If no row
        /// exists, only a non-empty value adds one, and null or empty does nothing.
        /// </summary>
        protected IActionResult OnPostSetExamImageJustification(SetExamImageJustificationParams methodParams)
        {
            Logger.LogDebug("SetExamImageJustification called.");

            SessionVariables.VerifySession();

            if (SessionVariables.OrganizationId == null || SessionVariables.LocationId == null)
                throw new NullReferenceException();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            // The audit patient comes from the image row itself, not from the client.
            long patientId = ExamImage.GetExamImagePatientIdByExamImageId(methodParams.ExamImageId);

            if (ExamImageJustification.DoesExamImageJustificationExist(methodParams.ExamImageId))
            {
                if (methodParams.Justification == null)
                {
                    ExamImageJustification.DeleteExamImageJustification(methodParams.ExamImageId);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_JUSTIFICATION_DELETED, SessionVariables.Timezone, $"ExamImage Justification deleted. ExamImageID: {methodParams.ExamImageId}");
                }
                else
                {
                    ExamImageJustification.UpdateExamImageJustification(methodParams.ExamImageId, methodParams.Justification);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_JUSTIFICATION_MODIFIED, SessionVariables.Timezone, $"ExamImage Justification modified. Justification: {methodParams.Justification} ExamImageID: {methodParams.ExamImageId}");
                }
            }
            else if (!string.IsNullOrEmpty(methodParams.Justification))
            {
                ExamImageJustification.AddExamImageJustification(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, methodParams.Justification);
                Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_JUSTIFICATION_ADDED, SessionVariables.Timezone, $"ExamImage Justification added. Justification: {methodParams.Justification} ExamImageID: {methodParams.ExamImageId}");
            }

            return Ok();
        }

        /// <summary>
        /// Applies a grade change for an image. The string "U" removes any existing grade. Every
        /// other value must be a Grade member name, and it updates the existing grade or adds a new
        /// one. Each change is audited with its own action.
        /// </summary>
        protected IActionResult OnPostSetExamImageGrade(SetExamImageGradeParams methodParams)
        {
            Logger.LogDebug("SetExamImageGrade called.");

            SessionVariables.VerifySession();

            if (!CheckExamImagePermission(methodParams.ExamImageId))
                return Forbid();

            long patientId = ExamImage.GetExamImagePatientIdByExamImageId(methodParams.ExamImageId);

            // "U" is checked before Enum.Parse, so it never needs to be a Grade member. If no
            // grade exists, "U" does nothing and writes no audit row.
            if (methodParams.Grade == "U")
            {
                if (ExamImageGrade.DoesExamImageGradeExist(methodParams.ExamImageId, out long examImageGradeId))
                {
                    ExamImageGrade.DeleteExamImageGrade(examImageGradeId);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_GRADE_DELETED, SessionVariables.Timezone, $"ExamImage Grade deleted. ExamImageID: {methodParams.ExamImageId}");
                }
            }
            else
            {
                Grade grade = (Grade)Enum.Parse(typeof(Grade), methodParams.Grade);

                if (ExamImageGrade.DoesExamImageGradeExist(methodParams.ExamImageId, out long examImageGradeId))
                {
                    ExamImageGrade.UpdateExamImageGrade(examImageGradeId, grade, methodParams.Comment);
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_GRADE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to Grade: {grade} Comment: {methodParams.Comment}. ExamImageID: {methodParams.ExamImageId}");
                }
                else
                {
                    // In this branch the audit row is written before the grade row is inserted,
                    // while the update branch writes the data first.
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.EXAM_IMAGE_GRADE_ADDED, SessionVariables.Timezone, $"ExamImage grade added. Grade: {grade} Comment: {methodParams.Comment}. ExamImageID: {methodParams.ExamImageId}");
                    ExamImageGrade.AddExamImageGrade(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, methodParams.ExamImageId, grade, methodParams.Comment);
                }
            }

            return Ok();
        }

        /// <summary>
        /// Sets or clears the exam's IsDeleted flag. The images' own flags are not changed here.
        /// </summary>
        protected IActionResult OnPostSetExamIsDeleted(SetExamIsDeletedParams methodParams)
        {
            Logger.LogDebug("SetExamIsDeleted called.");

            SessionVariables.VerifySession();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            Exam.SetIsDeletedForExam(methodParams.ExamId, methodParams.IsDeleted);

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_DELETED_MODIFIED, SessionVariables.Timezone, $"Exam isDeleted modified to {methodParams.IsDeleted}. ExamID: {methodParams.ExamId}");

            return Ok();
        }

        /// <summary>
        /// Renames an exam after the exam and patient checks, and audits the change with
        /// AuditAction.ExamModified.
        /// </summary>
        protected IActionResult OnPostSetExamName(SetExamNameParams methodParams)
        {
            Logger.LogDebug("SetExamName called.");

            SessionVariables.VerifySession();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            if (!CheckPatientPermission(methodParams.PatientId))
                return Forbid();

            Exam.SetExamName(methodParams.ExamId, methodParams.Name);

            Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.ExamModified, SessionVariables.Timezone, $"Exam name is modified to ExamID: {methodParams.ExamId} New Name {methodParams.Name}");

            return Ok();
        }

        /// <summary>
        /// Moves an exam, and any associated exams, to a patient, creating or updating that patient
        /// first. All exams are checked before anything is written. Then the patient row is saved,
        /// and each exam and each of its images is repointed with its own audit row.
        /// </summary>
        protected IActionResult OnPostSetExamPatient(SetExamPatientParams methodParams)
        {
            Logger.LogDebug("SetExamPatient called.");

            SessionVariables.VerifySession();

            if (!CheckExamPermission(methodParams.ExamId))
                return Forbid();

            // Any stops at the first associated exam that fails the check, and the whole request
            // is forbidden before any write.
            if (methodParams.AssociatedExamIds.Any(associatedExamId => !CheckExamPermission(associatedExamId)))
                return Forbid();

            // Only an existing target patient must belong to the session organization. A new
            // patient id passes here and is created below.
            if (Patient.DoesPatientExist(GetInternalPatientId(methodParams.PatientData.PatientId)) && !CheckPatientPermission(methodParams.PatientData.PatientId))
                return Forbid();

            long examId = methodParams.ExamId;
            long[] associatedExamIds = methodParams.AssociatedExamIds;

            PatientData patientData = methodParams.PatientData;

            long patientId;

            if (IsUsingExternalIDs())
            {
                // The external id is mapped to an internal patient. If a mapping exists, the
                // patient is checked again by its internal id and updated. Otherwise a new patient
                // is added and the mapping is recorded after the insert, because the mapping needs
                // the new internal id.
                if (ExternalPatient.DoesExternalPatientExist(patientData.PatientId, out patientId))
                {
                    if (!CheckPatientPermission(patientId))
                        return Forbid();

                    Patient.UpdatePatient(patientId, SessionVariables.OrganizationId!.Value, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PATIENT_MODIFIED, SessionVariables.Timezone, "Patient Modified");
                }
                else
                {
                    patientId = Patient.AddPatient(SessionVariables.OrganizationId!.Value, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PATIENT_ADDED, SessionVariables.Timezone, "Patient Added");
                    ExternalPatient.AddExternalPatient(patientData.PatientId, patientId);
                }

                // Overwrites the client's organization id with the session organization's external
                // id.
                patientData.OrganizationId = ExternalOrganization.GetExternalId(SessionVariables.OrganizationId!.Value);
            }
            else
            {
                // With internal ids, the client supplies the patient id directly. A new patient is
                // created under that exact id, after the organization the client names is
                // confirmed to match the session.
                patientId = long.Parse(patientData.PatientId);
                int organizationId = int.Parse(patientData.OrganizationId);

                // An int compared with the nullable session value. A null session organization
                // makes them unequal, so the request is forbidden.
                if (organizationId != SessionVariables.OrganizationId)
                    return Forbid();

                if (Patient.DoesPatientExist(patientId) && !CheckPatientPermission(patientId))
                    return Forbid();

                if (Patient.DoesPatientExist(patientId))
                {
                    Patient.UpdatePatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PATIENT_MODIFIED, SessionVariables.Timezone, "Patient Modified");
                }
                else
                {
                    Patient.AddPatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.PATIENT_ADDED, SessionVariables.Timezone, "Patient Added");
                }
            }

            // The previous owner is read before the exam is repointed. The audit rows are filed
            // under that old patient id, so the history of the patient the exam left records the
            // move.
            long oldPatientId = Exam.GetPatientIdForExam(examId);
            Exam.SetPatientIdForExam(examId, patientId);
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_REASSIGNED, SessionVariables.Timezone, $"Exam re-assigned. ExamID: {examId} from PatientID: {oldPatientId} to PatientID: {patientId}");
            var imageIds = ExamImage.GetExamImagesByExamId(examId);
            foreach (var imageId in imageIds)
            {
                ExamImage.SetPatientIdForExamImage(imageId, patientId);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_IMAGE_REASSIGNED, SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {imageId} from PatientID: {oldPatientId} to PatientID: {patientId}");
            }

            // oldPatientId is read again for each associated exam, so each audit row names that
            // exam's own previous patient.
            foreach (var associatedExamId in associatedExamIds)
            {
                oldPatientId = Exam.GetPatientIdForExam(associatedExamId);
                Exam.SetPatientIdForExam(associatedExamId, patientId);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_REASSIGNED, SessionVariables.Timezone, $"Exam re-assigned. ExamID: {associatedExamId} from PatientID: {oldPatientId} to  PatientID: {patientId}");
                imageIds = ExamImage.GetExamImagesByExamId(associatedExamId);

                foreach (var imageId in imageIds)
                {
                    ExamImage.SetPatientIdForExamImage(imageId, patientId);
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_IMAGE_REASSIGNED, SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {imageId} from PatientID: {oldPatientId} to  PatientID: {patientId}");
                }
            }

            return Ok();
        }

        /// <summary>
        /// Moves a list of exams and their images to one existing patient. Each exam is checked
        /// inside the loop, so exams before a failing one have already been moved and audited when
        /// Forbid is returned.
        /// </summary>
        protected IActionResult OnPostSetExamsPatient(SetExamsPatientParams methodParams)
        {
            Logger.LogDebug("SetExamsPatient called.");

            SessionVariables.VerifySession();

            long[] examIds = methodParams.ExamIds;
            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            foreach (var examId in examIds)
            {
                if (!CheckExamPermission(examId))
                    return Forbid();

                long oldPatientId = Exam.GetPatientIdForExam(examId);
                Exam.SetPatientIdForExam(examId, patientId);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_REASSIGNED, SessionVariables.Timezone, $"Exam re-assigned. ExamID: {examId} from PatientID: {oldPatientId} to PatientID: {patientId}");
                long[] imageIds = ExamImage.GetExamImagesByExamId(examId);

                foreach (var imageId in imageIds)
                {
                    ExamImage.SetPatientIdForExamImage(imageId, patientId);
                    Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, oldPatientId, AuditAction.EXAM_IMAGE_REASSIGNED, SessionVariables.Timezone, $"ExamImage re-assigned. ExamImageID: {imageId} from PatientID: {oldPatientId} to  PatientID: {patientId}");
                }
            }

            return Ok();
        }

        /// <summary>
        /// Applies several image adjustments at once, with the same neutral-value rules as the
        /// add-image handlers. Here the flip, rotation, invert, gamma and contrast fields are plain
        /// values rather than nullable ones, so only their values gate each write.
        /// </summary>
        protected IActionResult OnPostSetImageAdditionalData(SetImageAdditionalDataParams methodParams)
        {
            Logger.LogDebug("SetImageAdditionalData called.");

            SessionVariables.VerifySession();

            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            // Example: flipped false, mirrored true, rotation 0, inverted false gives one write
            // and one audit row. All neutral skips the block.
            if (methodParams.IsFlipped || methodParams.IsMirrored || methodParams.AdditionalRotation != 0 || methodParams.IsInverted)
            {
                ExamImage.SetFlipMirrorAdditionalRotationInvertForExamImage(methodParams.ImageId, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation, methodParams.IsInverted);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to flip: {methodParams.IsFlipped}, mirror: {methodParams.IsMirrored}, additional rotation: {methodParams.AdditionalRotation}, inverted: {methodParams.IsInverted}. ExamImageID: {methodParams.ImageId}");
            }

            // Gamma near 1 with contrast 0 skips. Either one changed writes both values together.
            if (!methodParams.Gamma.AlmostEquals(1) || methodParams.Contrast != 0)
            {
                ExamImage.SetGammaContrastForExamImage(methodParams.ImageId, methodParams.Gamma, methodParams.Contrast);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {methodParams.ImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.Annotations))
            {
                ExamImage.SetAnnotationsForExamImage(methodParams.ImageId, methodParams.Annotations);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage annotations modified to {methodParams.Annotations}. ExamImageID: {methodParams.ImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.Measurements))
            {
                ExamImage.SetMeasurementsForExamImage(methodParams.ImageId, methodParams.Measurements);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {methodParams.ImageId}");
            }

            if (!string.IsNullOrEmpty(methodParams.CalibrationLine) && methodParams.CalibrationValue != null && methodParams.CalibratedPixelSize != null)
            {
                ExamImage.SetCalibrationForExamImage(methodParams.ImageId, methodParams.CalibrationLine, methodParams.CalibrationValue.Value, methodParams.CalibratedPixelSize.Value);
                Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {methodParams.ImageId}");
            }

            return Ok();
        }

        /// <summary>
        /// Replaces an image's annotations. Like the setters that follow, it converts the patient
        /// id, checks both the image and the patient against the session organization, writes, and
        /// then audits under the converted patient id.
        /// </summary>
        protected IActionResult OnPostSetImageAnnotations(SetImageAnnotationsParams methodParams)
        {
            Logger.LogDebug("SetImageAnnotations called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetAnnotationsForExamImage(methodParams.ImageId, methodParams.Annotations);
            // The audit text leaves out the annotation content, while the add-image handlers
            // include it.
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, internalPatientId, AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage annotations modified. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Writes the calibration line, value and pixel size unconditionally. It has no
        /// all-three-present gate, unlike the combined handlers.
        /// </summary>
        protected IActionResult OnPostSetImageCalibration(SetImageCalibrationParams methodParams)
        {
            Logger.LogDebug("SetImageCalibration called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetCalibrationForExamImage(methodParams.ImageId, methodParams.CalibrationLine, methodParams.CalibrationValue, methodParams.CalibratedPixelSize);

            // GetInternalPatientId is called again instead of reusing internalPatientId, so with
            // external ids the mapping is looked up a second time. The same happens in the setters
            // below.
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage calibration modified to calibration line: {methodParams.CalibrationLine} calibration value: {methodParams.CalibrationValue} calibrated pixel size: {methodParams.CalibratedPixelSize}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Writes gamma and contrast as given, with no neutral-value check, so gamma 1 and contrast
        /// 0 are also stored and audited.
        /// </summary>
        protected IActionResult OnPostSetImageGammaContrast(SetImageGammaContrastParams methodParams)
        {
            Logger.LogDebug("SetImageGammaContrast called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetGammaContrastForExamImage(methodParams.ImageId, methodParams.Gamma, methodParams.Contrast);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to gamma: {methodParams.Gamma} and contrast: {methodParams.Contrast}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Stores black and white levels for the image and audits both values. These levels appear
        /// nowhere else in this class except as fields copied into ImageData.
        /// </summary>
        protected IActionResult OnPostSetImageBlackWhiteLevels(SetImageBlackWhiteLevelsParams methodParams)
        {
            Logger.LogDebug("SetImageBlackWhiteLevels called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetBlackWhiteLevels(methodParams.ImageId, methodParams.BlackLevel, methodParams.WhiteLevel);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage modified to black: {methodParams.BlackLevel} and white: {methodParams.WhiteLevel} levels. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Sets or clears one image's deleted flag and audits it with EXAM_IMAGE_DELETED_MODIFIED.
        /// </summary>
        protected IActionResult OnPostSetImageIsDeleted(SetImageIsDeletedParams methodParams)
        {
            Logger.LogDebug("SetImageIsDeleted called.");

            SessionVariables.VerifySession();

            var internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetIsDeletedForExamImage(methodParams.ImageId, methodParams.IsDeleted);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_DELETED_MODIFIED, SessionVariables.Timezone, $"ExamImage isDeleted modified to {methodParams.IsDeleted}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Sets or clears one image's hidden flag and audits it with EXAM_IMAGE_HIDDEN_MODIFIED.
        /// </summary>
        protected IActionResult OnPostSetImageIsHidden(SetImageIsHiddenParams methodParams)
        {
            Logger.LogDebug("SetImageIsHidden called.");

            SessionVariables.VerifySession();

            var internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetIsHiddenForExamImage(methodParams.ImageId, methodParams.IsHidden);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_HIDDEN_MODIFIED, SessionVariables.Timezone, $"ExamImage isHidden modified to {methodParams.IsHidden}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Replaces the image's measurements string unconditionally, so an empty value is also
        /// written here.
        /// </summary>
        protected IActionResult OnPostSetImageMeasurements(SetImageMeasurementsParams methodParams)
        {
            Logger.LogDebug("SetImageMeasurements called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetMeasurementsForExamImage(methodParams.ImageId, methodParams.Measurements);
            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage measurements modified to {methodParams.Measurements}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Applies the one-click result in a single write: rotation, filter, flip, mirror, extra
        /// rotation, inversion, annotations, measurements and calibration line. One audit row lists
        /// them all.
        /// </summary>
        protected IActionResult OnPostSetImageOneClick(SetImageOneClickParams methodParams)
        {
            Logger.LogDebug("SetImageOneClick called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            // Both names are parsed after the permission checks, so an unknown rotation or filter
            // throws only for a permitted caller, and before anything is written.
            Rotation rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
            Filter filter = (Filter)Enum.Parse(typeof(Filter), methodParams.Filter);

            ExamImage.SetOneClickForExamImage(methodParams.ImageId, rotation, filter, methodParams.IsFlipped, methodParams.IsMirrored, methodParams.AdditionalRotation, methodParams.IsInverted, methodParams.Annotations, methodParams.Measurements, methodParams.CalibrationLine);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage one click tools modified to Rotation: {rotation} Filter: {filter} isFlipped: {methodParams.IsFlipped} isMirrored: {methodParams.IsMirrored} additionalRotation: {methodParams.AdditionalRotation} isInverted: {methodParams.IsInverted} annotations: {methodParams.Annotations} measurements: {methodParams.Measurements} calibrationLine: {methodParams.CalibrationLine}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Replaces the tooth numbers stored on the image with the client's value and audits that
        /// value.
        /// </summary>
        protected IActionResult OnPostSetImageTeeth(SetImageTeethParams methodParams)
        {
            Logger.LogDebug("SetImageTeeth called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetTeethForExamImage(methodParams.ImageId, methodParams.Toothnumbers);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage tooth numbers modified to {methodParams.Toothnumbers}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Moves the image to another template slot without changing its transform.
        /// </summary>
        protected IActionResult OnPostSetImageTemplateIndex(SetImageTemplateIndexParams methodParams)
        {
            Logger.LogDebug("SetImageTemplateIndex called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            ExamImage.SetTemplateIndexForExamImage(methodParams.ImageId, methodParams.TemplateIndex);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED, SessionVariables.Timezone, $"ExamImage template index modified to {methodParams.TemplateIndex}. ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Moves the image to another template slot and, in one call, stores the rotation, mirror,
        /// flip, annotations, measurements and calibration line that go with the new slot. Mirrored
        /// comes before flipped in the argument list.
        /// </summary>
        protected IActionResult OnPostSetImageTemplateIndexTransformation(SetImageTemplateIndexTransformParams methodParams)
        {
            Logger.LogDebug("SetImageTemplateIndexTransformation called.");

            SessionVariables.VerifySession();

            long internalPatientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckExamImagePermission(methodParams.ImageId))
                return Forbid();

            if (!CheckPatientPermission(internalPatientId))
                return Forbid();

            var rotation = (Rotation)Enum.Parse(typeof(Rotation), methodParams.Rotation);
            ExamImage.SetTemplateIndexTransformation(methodParams.ImageId, methodParams.TemplateIndex, rotation, methodParams.IsMirrored,
                methodParams.IsFlipped, methodParams.Annotations, methodParams.Measurements, methodParams.CalibrationLine);

            Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value,
                SessionVariables.OnlineUserId!.Value, GetInternalPatientId(methodParams.PatientId), AuditAction.EXAM_IMAGE_MODIFIED,
                SessionVariables.Timezone, $"ExamImage modified to templateIndex: {methodParams.TemplateIndex}, " +
                $"rotation: {methodParams.Rotation}, isMirrored: {methodParams.IsMirrored} or isFlipped: {methodParams.IsFlipped}. " +
                $"ExamImageID: {methodParams.ImageId}");

            return Ok();
        }

        /// <summary>
        /// Bootstraps a page. It validates the organization against the authenticated session,
        /// upserts the organization, location, user and optional patient, writes the session
        /// variables, audits access on patient pages, and returns build and locale data. The body
        /// is read as JSON because of FromBody.
        /// </summary>
        protected IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams)
        {
            Logger.LogDebug("SetPageData called.");

            // Runs before the upsert helpers overwrite the session, so it compares the client's
            // organization with the values the session held before this request.
            ValidateOrganization(methodParams.OrganizationData.OrganizationId);

            // Both helpers end by writing the four session variables. If either one throws, the
            // session keeps its previous values.
            if (IsUsingExternalIDs())
                SetPageDataExternal(methodParams);
            else
                SetPageDataInternal(methodParams);

            // Log page load.
            if (methodParams.PatientData != null && PageContext.ActionDescriptor.DisplayName != null)
            {
                // For example, a display name of "/Gallery" becomes "Gallery" and matches a case
                // below. A name that matches no case, such as one with a folder segment, writes no
                // access audit.
                string pageName = PageContext.ActionDescriptor.DisplayName.TrimStart('/');

                // Only these pages record an EXAM_ACCESSED row when a patient is present, and
                // pages not listed load silently.
                switch (pageName)
                {
                    case "ClaimAttachment":
                    case "Chart":
                    case "DashboardImagePreview":
                    case "DashboardThumbnails":
                    case "Gallery":
                    case "Overview":
                    case "View":
                        // Runs after the helpers above have filled the session, so the values
                        // checked here are the ones just written.
                        SessionVariables.VerifySession();

                        var patientId = GetInternalPatientId(methodParams.PatientData.PatientId);
                        Audit.AddAudit(SessionVariables.OrganizationId!.Value, SessionVariables.LocationId!.Value, SessionVariables.OnlineUserId!.Value, patientId, AuditAction.EXAM_ACCESSED, SessionVariables.Timezone, $"{pageName} page loaded.");
                        break;
                }
            }

            // The build date and time are derived from the assembly's Build and Revision numbers.
            Version version = Assembly.GetExecutingAssembly().GetName().Version!;
            // Build counts days from the base date, and each Revision step is 20,000,000 ticks,
            // which is 2 seconds. Example: Build 8000 and Revision 21600 give 8000 days after the
            // base plus 43,200 seconds, which is 12:00.
            DateTime buildDateTime = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * version.Build + 20000000L * version.Revision));
            // Missing settings fall back to "US" and "UNI". The ! only silences the nullable
            // warning, because the defaults make null impossible unless the key is present with a
            // null value.
            string countryCode = Configuration.GetValue<string>("CountryCode", "US")!;
            string toothNotation = Configuration.GetValue<string>("ToothNotation", "UNI")!;

            // The fixed prefix is sent verbatim, and only the part after it follows the assembly
            // version. BuildDate and BuildTime are formatted with the current culture's short
            // patterns.
            return new JsonResult(new AppData { Version = $"(01)00864058000302(10){version}", BuildDate = buildDateTime.ToShortDateString(), BuildTime = buildDateTime.ToShortTimeString(), CountryCode = countryCode, ToothNotation = toothNotation });
        }

        /// <summary>
        /// Renames a workup and replaces its content after the organization check. The check runs
        /// before VerifySession, so a null session organization surfaces as the check's
        /// NullReferenceException. No audit row is written.
        /// </summary>
        protected IActionResult OnPostSetVolumeWorkup(SetVolumeWorkupParams methodParams)
        {
            Logger.LogDebug("SetVolumeWorkup called.");

            if (!CheckVolumeWorkupPermission(methodParams.VolumeWorkupId))
                return Forbid();

            SessionVariables.VerifySession();

            VolumeWorkup.SetVolumeWorkup(methodParams.VolumeWorkupId, methodParams.Name, methodParams.Workup);

            return Ok();
        }

        /// <summary>
        /// Rewrites an existing custom template's category, name, procedure code, options and
        /// template content after the organization check. A null session value throws
        /// NullReferenceException, and no audit row is written.
        /// </summary>
        protected IActionResult OnPostUpdateCustomTemplate(UpdateCustomTemplateParams methodParams)
        {
            Logger.LogDebug("UpdateCustomTemplate called.");

            if (!CheckCustomTemplatePermission(methodParams.CustomTemplateId))
                return Forbid();

            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null || SessionVariables.LocationId == null)
                throw new NullReferenceException();

            ExamCategory category = (ExamCategory)Enum.Parse(typeof(ExamCategory), methodParams.Category);

            CustomTemplate.UpdateCustomTemplate(methodParams.CustomTemplateId, category, methodParams.Name, methodParams.ProcedureCode, methodParams.ProcedureOptions, methodParams.Template);

            return Ok();
        }

        /// <summary>
        /// Creates or updates a patient from client data and returns the patient id string as
        /// received, external or internal. It follows the same two branches as the patient part of
        /// OnPostSetExamPatient without moving any exams.
        /// </summary>
        protected IActionResult OnPostUpdatePatient(PatientData patientData)
        {
            Logger.LogDebug("UpdatePatient called.");

            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null || SessionVariables.LocationId == null)
                throw new NullReferenceException();

            if (IsUsingExternalIDs())
            {
                // If the external id is already mapped, the mapped patient must belong to the
                // session organization before it is updated. An unmapped id creates a new patient,
                // and the mapping is added after the insert.
                if (ExternalPatient.DoesExternalPatientExist(patientData.PatientId, out long patientId))
                {
                    if (!CheckPatientPermission(patientId))
                        return Forbid();

                    Patient.UpdatePatient(patientId, (int)SessionVariables.OrganizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit((int)SessionVariables.OrganizationId, (int)SessionVariables.LocationId, (long)SessionVariables.OnlineUserId, patientId, AuditAction.PATIENT_MODIFIED, SessionVariables.Timezone, "Patient Modified");
                }
                else
                {
                    patientId = Patient.AddPatient((int)SessionVariables.OrganizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit((int)SessionVariables.OrganizationId, (int)SessionVariables.LocationId, (long)SessionVariables.OnlineUserId, patientId, AuditAction.PATIENT_ADDED, SessionVariables.Timezone, "Patient Added");
                    ExternalPatient.AddExternalPatient(patientData.PatientId, patientId);
                }

                // Overwrites the client's organization id with the session organization's external
                // id before the method returns.
                patientData.OrganizationId = ExternalOrganization.GetExternalId(SessionVariables.OrganizationId.Value);
            }
            else
            {
                // Internal mode: the client's id is used as the patient's primary key. A
                // non-numeric id throws FormatException before any check.
                long patientId = long.Parse(patientData.PatientId);

                if (Patient.DoesPatientExist(patientId) && !CheckPatientPermission(patientId))
                    return Forbid();

                int organizationId = int.Parse(patientData.OrganizationId);

                // The organization the client names must equal the session organization. Otherwise
                // the client could create or update a patient under another organization.
                if (organizationId != SessionVariables.OrganizationId)
                    return Forbid();

                if (Patient.DoesPatientExist(patientId))
                {
                    Patient.UpdatePatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.PATIENT_MODIFIED, SessionVariables.Timezone, "Patient Modified");
                }
                else
                {
                    Patient.AddPatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(SessionVariables.OrganizationId.Value, SessionVariables.LocationId.Value, SessionVariables.OnlineUserId.Value, patientId, AuditAction.PATIENT_ADDED, SessionVariables.Timezone, "Patient Added");
                }
            }

            return new JsonResult(patientData.PatientId);
        }

        /// <summary>
        /// Creates or updates a provider and returns the id string as received. No audit row is
        /// written. Providers follow the same external/internal split as patients.
        /// </summary>
        protected IActionResult OnPostUpdateProvider(ProviderData provider)
        {
            Logger.LogDebug("UpdateProvider called.");

            if (IsUsingExternalIDs())
            {
                if (SessionVariables.OrganizationId == null)
                    throw new NullReferenceException();

                // If the external id is mapped, the mapped provider must pass the organization
                // check before it is updated. Otherwise a new provider is added and its mapping is
                // stored after the insert.
                if (ExternalProvider.DoesExternalProviderExist(provider.ProviderId, out long providerId))
                {
                    if (!CheckProviderPermission(providerId))
                        return Forbid();

                    Provider.UpdateProvider(providerId, SessionVariables.OrganizationId.Value, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
                }
                else
                {
                    providerId = Provider.AddProvider(SessionVariables.OrganizationId.Value, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
                    ExternalProvider.AddExternalProvider(provider.ProviderId, providerId);
                }
            }
            else
            {
                // Internal mode parses both ids. A new provider is created under the client's
                // exact id once the named organization matches the session, and only an existing
                // provider needs the extra ownership check.
                long providerId = long.Parse(provider.ProviderId);
                int organizationId = int.Parse(provider.OrganizationId);

                if (organizationId != SessionVariables.OrganizationId)
                    return Forbid();

                if (Provider.DoesProviderExist(providerId))
                {
                    if (!CheckProviderPermission(providerId))
                        return Forbid();

                    Provider.UpdateProvider(providerId, organizationId, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
                }
                else
                {
                    Provider.AddProvider(providerId, organizationId, provider.FirstName, provider.MiddleName, provider.LastName, provider.Title, provider.ShortName, provider.IsHidden);
                }
            }

            return new JsonResult(provider.ProviderId);
        }

        #endregion

        #region Permissions

        /// <summary>
        /// Every Check...Permission helper compares the organization recorded for the target row
        /// with the session organization, logs the result, and returns it. This one throws
        /// NullReferenceException when the session has no organization or no user, instead of
        /// returning false.
        /// </summary>
        private bool CheckPatientPermission(long patientId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            // A patient from another organization yields false here, and the handlers then turn
            // that into Forbid.
            bool hasPatientPermission = Patient.GetOrganizationIdForPatient(patientId) == SessionVariables.OrganizationId;

            if (hasPatientPermission)
                Logger.LogDebug("View patient permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view patient. OnlineUserId: {SessionVariables.OnlineUserId} PatientId: {patientId}");

            return hasPatientPermission;
        }

        /// <summary>
        /// Converts first, so a client string follows EnableExternalIDs: it is parsed as a long
        /// when the setting is off and looked up in ExternalPatient when it is on.
        /// </summary>
        private bool CheckPatientPermission(string patientId)
        {
            long internalPatientId = GetInternalPatientId(patientId);

            return CheckPatientPermission(internalPatientId);
        }

        /// <summary>
        /// Same organization comparison, applied to exams.
        /// </summary>
        private bool CheckExamPermission(long examId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasExamPermission = Exam.GetOrganizationIdForExam(examId) == SessionVariables.OrganizationId;

            if (hasExamPermission)
                Logger.LogDebug("View exam permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view exam. OnlineUserId: {SessionVariables.OnlineUserId} examId: {examId}");

            return hasExamPermission;
        }

        /// <summary>
        /// Same organization comparison, applied to exam images. It is used before reading or
        /// changing anything attached to an image, such as its grade, justification, filter level
        /// or workups.
        /// </summary>
        private bool CheckExamImagePermission(long examImageId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasExamImagePermission = ExamImage.GetOrganizationIdForExamImage(examImageId) == SessionVariables.OrganizationId;

            if (hasExamImagePermission)
                Logger.LogDebug("View exam image permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view exam image. OnlineUserId: {SessionVariables.OnlineUserId} examImageId: {examImageId}");

            return hasExamImagePermission;
        }

        /// <summary>
        /// Same organization comparison for a custom template id that is known to be present.
        /// </summary>
        private bool CheckCustomTemplatePermission(long customTemplateId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasCustomTemplatePermission = CustomTemplate.GetOrganizationIdForCustomTemplate(customTemplateId) == SessionVariables.OrganizationId;

            if (hasCustomTemplatePermission)
                Logger.LogDebug("View custom template permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view custom template. OnlineUserId: {SessionVariables.OnlineUserId} customTemplateId: {customTemplateId}");

            return hasCustomTemplatePermission;
        }

        /// <summary>
        /// A null id means no custom template is referenced, so there is nothing to compare and the
        /// check passes.
        /// </summary>
        private bool CheckCustomTemplatePermission(long? customTemplateId)
        {
            if (customTemplateId == null)
                return true;

            return CheckCustomTemplatePermission(customTemplateId.Value);
        }

        /// <summary>
        /// Same organization comparison, applied to favorite procedures before deletion.
        /// </summary>
        private bool CheckFavoriteProcedurePermission(long favoriteProcedureId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasFavoriteProceduresPermission = FavoriteProcedure.GetOrganizationIdForFavoriteProcedure(favoriteProcedureId) == SessionVariables.OrganizationId;

            if (hasFavoriteProceduresPermission)
                Logger.LogDebug("View favorite procedure permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view favorite procedure. OnlineUserId: {SessionVariables.OnlineUserId} favoriteProcedureId: {favoriteProcedureId}");

            return hasFavoriteProceduresPermission;
        }

        /// <summary>
        /// Same organization comparison, applied to custom template orders.
        /// </summary>
        private bool CheckCustomTemplateOrderPermission(long customTemplateOrderId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasCustomTemplateOrderPermission = CustomTemplateOrder.GetOrganizationIdForCustomTemplateOrder(customTemplateOrderId) == SessionVariables.OrganizationId;

            if (hasCustomTemplateOrderPermission)
                Logger.LogDebug("View custom template order permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view custom template order. OnlineUserId: {SessionVariables.OnlineUserId} favoriteProcedureId: {customTemplateOrderId}");

            return hasCustomTemplateOrderPermission;
        }

        /// <summary>
        /// Uses the same lookup as CheckVolumeWorkupPermission below. The two differ only in their
        /// log text.
        /// </summary>
        private bool CheckWorkupPermission(long workupId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasWorkupPermission = VolumeWorkup.GetOrganizationIdForVolumeWorkups(workupId) == SessionVariables.OrganizationId;

            if (hasWorkupPermission)
                Logger.LogDebug("View workup permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view workup. OnlineUserId: {SessionVariables.OnlineUserId} workupId: {workupId}");

            return hasWorkupPermission;
        }

        /// <summary>
        /// Same organization comparison, applied to providers. It is used by
        /// OnPostAddExamToDatabase and OnPostUpdateProvider.
        /// </summary>
        private bool CheckProviderPermission(long providerId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasProviderPermission = Provider.GetOrganizationIdForProvider(providerId) == SessionVariables.OrganizationId;

            if (hasProviderPermission)
                Logger.LogDebug("provider permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view provider. OnlineUserId: {SessionVariables.OnlineUserId} providerId: {providerId}");

            return hasProviderPermission;
        }

        /// <summary>
        /// Same organization comparison for volume workups, used by OnPostSetVolumeWorkup.
        /// </summary>
        private bool CheckVolumeWorkupPermission(long volumeWorkupId)
        {
            if (SessionVariables.OrganizationId == null || SessionVariables.OnlineUserId == null)
                throw new NullReferenceException();

            bool hasVolumeWorkupPermission = VolumeWorkup.GetOrganizationIdForVolumeWorkups(volumeWorkupId) == SessionVariables.OrganizationId;

            if (hasVolumeWorkupPermission)
                Logger.LogDebug("volume workup permission is valid.");
            else
                Logger.LogWarning($"Session does not have permission to view volume workup. OnlineUserId: {SessionVariables.OnlineUserId} volumeWorkupId: {volumeWorkupId}");

            return hasVolumeWorkupPermission;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts a client patient id to the internal numeric id. With external ids off, the
        /// string must parse as a long, or FormatException is thrown. With external ids on, it is
        /// resolved through ExternalPatient.
        /// </summary>
        private long GetInternalPatientId(string patientId)
        {
            Logger.LogDebug("GetInternalPatientId called.");

            if (!IsUsingExternalIDs())
                return long.Parse(patientId);

            return ExternalPatient.GetInternalId(patientId);
        }

        /// <summary>
        /// GetValue&lt;bool&gt; returns false when the key is absent, so external ids are off
        /// unless EnableExternalIDs is set. The setting is read on every call.
        /// </summary>
        private bool IsUsingExternalIDs()
        {
            return Configuration.GetValue<bool>("EnableExternalIDs");
        }

        /// <summary>
        /// Upserts the organization, location, user and optional patient through the External*
        /// mapping tables, so the client's external strings become internal ids. It then stores
        /// those internal ids in the session. Each level uses the internal id produced by the level
        /// above it.
        /// </summary>
        private void SetPageDataExternal(SetPageDataParams methodParams)
        {
            OrganizationData organization = methodParams.OrganizationData;
            LocationData location = methodParams.LocationData;
            OnlineUserData onlineUser = methodParams.OnlineUserData;
            PatientData? patientData = methodParams.PatientData;

            int organizationId;
            // A mapped organization is updated in place. An unmapped one is inserted, and the
            // mapping is stored with the new internal id.
            if (ExternalOrganization.DoesExternalOrganizationExist(organization.OrganizationId, out organizationId))
            {
                Organization.UpdateOrganization(organizationId, organization.Alias, organization.Name);
            }
            else
            {
                organizationId = Organization.AddOrganization(organization.Alias, organization.Name);
                ExternalOrganization.AddExternalOrganization(organization.OrganizationId, organizationId);
            }

            long locationId;
            // The location is tied to the internal organization id just resolved, and its timezone
            // is saved with it.
            if (ExternalLocation.DoesExternalLocationExist(location.LocationId, out locationId))
            {
                Location.UpdateLocation(locationId, organizationId, location.Alias, location.Name, location.Timezone);
            }
            else
            {
                locationId = Location.AddLocation(organizationId, location.Alias, location.Name, location.Timezone);
                ExternalLocation.AddExternalLocation(location.LocationId, locationId);
            }

            long onlineUserId;
            // The same mapping-based upsert, applied to the online user within that organization.
            if (ExternalOnlineUser.DoesExternalOnlineUserExist(onlineUser.OnlineUserId, out onlineUserId))
            {
                OnlineUser.UpdateOnlineUser(onlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
            }
            else
            {
                onlineUserId = OnlineUser.AddOnlineUser(organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
                ExternalOnlineUser.AddExternalOnlineUser(onlineUser.OnlineUserId, onlineUserId);
            }

            // A patient is optional. Pages without one still set up the session.
            if (patientData != null)
            {
                long patientId;
                if (ExternalPatient.DoesExternalPatientExist(patientData.PatientId, out patientId))
                {
                    // A mapped patient that belongs to another organization stops the whole setup
                    // with an exception before the session is written.
                    if (Patient.GetOrganizationIdForPatient(patientId) != organizationId)
                        throw new Exception("Patient does not belong to the organization.");

                    Patient.UpdatePatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(organizationId, locationId, onlineUserId, patientId, AuditAction.PATIENT_MODIFIED, location.Timezone, "Patient Modified");
                }
                else
                {
                    patientId = Patient.AddPatient(organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(organizationId, locationId, onlineUserId, patientId, AuditAction.PATIENT_ADDED, location.Timezone, "Patient Added");
                    ExternalPatient.AddExternalPatient(patientData.PatientId, patientId);
                }
            }

            // The session is written last, so any exception above leaves the previous session
            // values in place.
            Logger.LogDebug("Setting session variables.");
            SessionVariables.OrganizationId = organizationId;
            SessionVariables.LocationId = locationId;
            SessionVariables.OnlineUserId = onlineUserId;
            SessionVariables.Timezone = location.Timezone;
        }

        /// <summary>
        /// Internal-id version of the page setup. The client's ids are parsed and used directly. In
        /// Cloud or Desktop mode, the organization, location and user must already exist. In any
        /// other mode they are created or updated under the client's exact ids.
        /// </summary>
        private void SetPageDataInternal(SetPageDataParams methodParams)
        {
            OrganizationData organization = methodParams.OrganizationData;
            LocationData location = methodParams.LocationData;
            OnlineUserData onlineUser = methodParams.OnlineUserData;
            PatientData? patientData = methodParams.PatientData;

            // Each id must be numeric, or Parse throws FormatException before any write.
            int organizationId = int.Parse(organization.OrganizationId);
            long locationId = long.Parse(location.LocationId);
            long onlineUserId = long.Parse(onlineUser.OnlineUserId);

            DeployMode deployMode = Configuration.GetValue<DeployMode>(nameof(DeployMode), DeployMode.Imaging);
            // Cloud and Desktop only verify that the records exist and never create or change
            // them. A missing record raises an exception, so the session is not written.
            if (deployMode is DeployMode.Cloud or DeployMode.Desktop)
            {
                if (!Organization.DoesOrganizationExist(organizationId))
                    throw new Exception("Organization does not exist.");

                if (!Location.DoesLocationExist(locationId))
                    throw new Exception("Location does not exist.");

                if (!OnlineUser.DoesOnlineUserExist(onlineUserId))
                    throw new Exception("Online User does not exist.");
            }
            else
            {
                // In the remaining modes, the client's organization, location and user details
                // overwrite or create the stored rows on every page load.
                if (Organization.DoesOrganizationExist(organizationId))
                    Organization.UpdateOrganization(organizationId, organization.Alias, organization.Name);
                else
                    Organization.AddOrganization(organizationId, organization.Alias, organization.Name);

                if (Location.DoesLocationExist(locationId))
                    Location.UpdateLocation(locationId, organizationId, location.Alias, location.Name, location.Timezone);
                else
                    Location.AddLocation(locationId, organizationId, location.Alias, location.Name, location.Timezone);

                if (OnlineUser.DoesOnlineUserExist(onlineUserId))
                    OnlineUser.UpdateOnlineUser(onlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
                else
                    OnlineUser.AddOnlineUser(onlineUserId, organizationId, onlineUser.Email, onlineUser.FirstName, onlineUser.LastName, onlineUser.Username);
            }

            // An existing patient must already belong to the client's organization. A new patient
            // is inserted under the client's id.
            if (patientData != null)
            {
                long patientId = long.Parse(patientData.PatientId);
                if (Patient.DoesPatientExist(patientId))
                {
                    if (Patient.GetOrganizationIdForPatient(patientId) != organizationId)
                        throw new Exception("Patient does not belong to the organization.");

                    Patient.UpdatePatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(organizationId, locationId, onlineUserId, patientId, AuditAction.PATIENT_MODIFIED, location.Timezone, $"Patient Modified");
                }
                else
                {
                    Patient.AddPatient(patientId, organizationId, patientData.FirstName, patientData.MiddleName, patientData.LastName, patientData.PreferredName, patientData.Title, patientData.NameSuffix, patientData.Gender, patientData.DateOfBirth.ToDateTimeFromEpochMilliseconds());
                    Audit.AddAudit(organizationId, locationId, onlineUserId, patientId, AuditAction.PATIENT_ADDED, location.Timezone, $"Patient Added");
                }
            }

            // As in the external path, the session is written only after every step above has
            // succeeded.
            Logger.LogDebug("Setting session variables.");
            SessionVariables.OrganizationId = organizationId;
            SessionVariables.LocationId = locationId;
            SessionVariables.OnlineUserId = onlineUserId;
            SessionVariables.Timezone = location.Timezone;
        }

        /// <summary>
        /// Confirms that the organization id sent by the page matches what authentication stored in
        /// the session. It is skipped when neither external-auth URL setting is configured. On a
        /// mismatch or a missing value it starts a sign-out and throws, which stops
        /// OnPostSetPageData before any data is written.
        /// </summary>
        private void ValidateOrganization(string organizationId)
        {
            // Internal auth
            if (string.IsNullOrEmpty(Configuration.GetValue<string>("AscendUrl")) && string.IsNullOrEmpty(Configuration.GetValue<string>("DentallyUrl")))
            {
                // Without those settings there is no authentication-time organization to compare
                // against, so any organization id is accepted.
                Logger.LogDebug("External auth is not being used. Organization id will not be compared!");
                return;
            }

            // If authentication stored neither an internal nor an external organization id, there
            // is nothing to compare, and the user is signed out.
            if (SessionVariables.OrganizationId == null && string.IsNullOrEmpty(SessionVariables.ExternalOrganizationId))
            {
                Logger.LogError("Organization ID not retrieved during authorization for Online User: " + SessionVariables.AuthUserId);
                // SignOutAsync is started without being awaited, and the exception that follows
                // ends the request.
                HttpContext.SignOutAsync();
                throw new Exception("The user's Organization ID was not retrieved during authentication. Please log off and log back in.");
            }

            // External mode compares the raw strings. For example, "ORG-1" against "org-1" is a
            // mismatch, because string inequality is case-sensitive.
            if (IsUsingExternalIDs())
            {
                if (SessionVariables.ExternalOrganizationId != organizationId)
                {
                    Logger.LogError($"Retrieved Organization ID does not match passed ID. Online User: {SessionVariables.AuthUserId} Retrieved: {SessionVariables.OrganizationId} Passed: {organizationId}");
                    HttpContext.SignOutAsync();
                    throw new Exception("The user's Organization ID does not match the one retrieved during authentication. Please log off and log back in.");
                }
            }
            else
            {
                // Internal mode parses the client's id, so a non-numeric value throws
                // FormatException before the comparison. A null session OrganizationId never
                // equals the parsed value and leads to sign-out.
                if (SessionVariables.OrganizationId != int.Parse(organizationId))
                {
                    Logger.LogError($"Retrieved Organization ID does not match passed ID. Online User: {SessionVariables.AuthUserId} Retrieved: {SessionVariables.OrganizationId} Passed: {organizationId}");
                    HttpContext.SignOutAsync();
                    throw new Exception("The user's Organization ID does not match the one retrieved during authentication. Please log off and log back in.");
                }
            }

            Logger.LogDebug("Organization ID matches.");
        }

        #endregion

        #region Custom classes

        /// <summary>
        /// Flattens an ExamImage row into the JSON shape that image handlers return. Enums become
        /// their member names, the acquisition date goes through ToEpochMilliseconds, organization
        /// and patient ids become external strings when requested, and image and thumbnail URLs
        /// come from the page model.
        /// </summary>
        public class ImageData : Common.Models.ImageData
        {
            /// <summary>
            /// Set by every BasePageModel constructor. The null! initializer means an ImageData
            /// built before any page model exists would fail when it calls GetImageSrc.
            /// </summary>
            internal static BasePageModel BasePageModel { get; set; } = null!;

            /// <summary>
            /// useExternalIds is passed in by each caller, which reads it from IsUsingExternalIDs,
            /// so the mapping lookups below run only when the setting is on.
            /// </summary>
            public ImageData(long imageId, bool useExternalIds)
            {
                ExamImage examImage = new ExamImage(imageId);

                ImageId = examImage.ExamImageId;
                // Example: organization 7 becomes "7" in internal mode. In external mode it
                // becomes whatever external id is mapped to 7.
                OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(examImage.OrganizationId) : examImage.OrganizationId.ToString();
                OnlineUserId = examImage.OnlineUserId;
                PatientId = useExternalIds ? ExternalPatient.GetExternalId(examImage.PatientId) : examImage.PatientId.ToString();
                ExamId = examImage.ExamId;
                Category = examImage.ImageCategory.ToString();
                AcquisitionDevice = examImage.AcquisitionDevice.ToString();
                Rotation = examImage.Rotation.ToString();
                ImageFormat = examImage.ImageFormat.ToString();
                ThumbnailFormat = examImage.ThumbnailFormat.ToString();
                Filter = examImage.Filter.ToString();
                // Sent as a number of milliseconds so the client can rebuild the date without
                // parsing text.
                AcquisitionDate = examImage.AcquisitionDate.ToEpochMilliseconds();
                Timezone = examImage.Timezone;
                ToothNumbers = examImage.ToothNumbers;
                AcquisitionDeviceAttributes = examImage.AcquisitionDeviceAttributes;
                ImagePath = examImage.ImagePath;
                ImageWidth = examImage.ImageWidth;
                ImageHeight = examImage.ImageHeight;
                ImageHash = examImage.ImageHash;
                ThumbnailPath = examImage.ThumbnailPath;
                ThumbnailWidth = examImage.ThumbnailWidth;
                ThumbnailHeight = examImage.ThumbnailHeight;
                TemplateIndex = examImage.TemplateIndex;
                IsGrayscale = examImage.IsGrayscale;
                IsFlipped = examImage.IsFlipped;
                IsMirrored = examImage.IsMirrored;
                AdditionalRotation = examImage.AdditionalRotation;
                IsInverted = examImage.IsInverted;
                Gamma = examImage.Gamma;
                Contrast = examImage.Contrast;
                BlackLevel = examImage.BlackLevel;
                WhiteLevel = examImage.WhiteLevel;
                Annotations = examImage.Annotations;
                CalibrationLine = examImage.CalibrationLine;
                CalibrationValue = examImage.CalibrationValue;
                CalibratedPixelSize = examImage.CalibratedPixelSize;
                Measurements = examImage.Measurements;
                IsHidden = examImage.IsHidden;
                IsDeleted = examImage.IsDeleted;

                // Both URLs come from the static page model reference, so they reflect the most
                // recently constructed page model.
                ImageSrc = BasePageModel.GetImageSrc(examImage.ExamImageId, examImage.ImagePath);
                ThumbnailSrc = BasePageModel.GetThumbnailSrc(examImage.ExamImageId, examImage.ThumbnailPath);

                // Compares the enum name written to Filter above. Only images whose filter is
                // Custom and that also have a stored level get CustomFilterLevel filled; all
                // others leave it at its default.
                if (Filter.Equals("Custom") && ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageId, out long examImageCustomFilterLevelId))
                {
                    CustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId).FilterLevel;
                }
            }
        }

        #endregion
    }
}
