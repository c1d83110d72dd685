/*
 * Serves the gallery page. Its GET does nothing on the server, and the browser then calls the POST
 * handlers by name. Nearly every handler forwards its single argument to the BasePageModel method
 * of the same name and returns that result unchanged, so data access and rules live in the base
 * class. Arguments come either from a JSON request body, for parameters marked [FromBody], or, for
 * bare ids, id arrays and the two data objects, from form fields, route values or the query
 * string. The one handler that does more picks between two base overloads depending on whether a
 * body was sent.
 */
using GalneZo.AspNet;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace GalneZo.Web.Pages
{
    // The gallery page. Razor Pages binds only public handlers, so each handler of BasePageModel is made public here.
    public class GalleryModel : BasePageModel
    {
        /// <summary>
        /// The three services come from dependency injection and are handed unchanged to the base.
        /// The logger is typed for BasePageModel, so its entries carry that category rather than
        /// GalleryModel.
        /// </summary>
        public GalleryModel(ILogger<BasePageModel> logger, IConfiguration configuration, SessionVariables sessionVariables)
            : base(logger, configuration, sessionVariables)
        {
        }

        /// <summary>
        /// A GET only renders the page; it loads nothing here, and all data is fetched afterwards
        /// through the POST handlers.
        /// </summary>
        public void OnGet()
        {
        }

        /// <summary>
        /// Razor Pages picks this method for a POST whose handler value is AddAudit, as in
        /// ?handler=AddAudit, because it strips the OnPost prefix from the method name. The
        /// argument is read from the JSON body. The same mapping and forwarding hold for every
        /// [FromBody] handler below.
        /// </summary>
        public new IActionResult OnPostAddAudit([FromBody] AddAuditParams methodParams) => base.OnPostAddAudit(methodParams);
        public new IActionResult OnPostAddCustomTemplateToDatabase([FromBody] AddCustomTemplateToDatabaseParams methodParams) => base.OnPostAddCustomTemplateToDatabase(methodParams);
        public new IActionResult OnPostAddCustomTemplateOrderToDatabase([FromBody] AddCustomTemplateOrderToDatabaseParams methodParams) => base.OnPostAddCustomTemplateOrderToDatabase(methodParams);
        public new IActionResult OnPostAddExamToDatabase([FromBody] AddExamToDatabaseParams methodParams) => base.OnPostAddExamToDatabase(methodParams);
        public new IActionResult OnPostAddExamImageCustomFilterLevel([FromBody] AddExamImageCustomFilterLevelParams methodParams) => base.OnPostAddExamImageCustomFilterLevel(methodParams);
        public new IActionResult OnPostAddExamImageGrade([FromBody] AddExamImageGradeParams methodParams) => base.OnPostAddExamImageGrade(methodParams);
        public new IActionResult OnPostAddExamImageJustification([FromBody] AddExamImageJustificationParams methodParams) => base.OnPostAddExamImageJustification(methodParams);
        public new IActionResult OnPostAddFavoriteProceduresToDatabase([FromBody] AddFavoriteProceduresToDatabaseParams methodParams) => base.OnPostAddFavoriteProceduresToDatabase(methodParams);
        public new IActionResult OnPostAddFavoriteProcedureToDatabase([FromBody] AddFavoriteProcedureToDatabaseParams methodParams) => base.OnPostAddFavoriteProcedureToDatabase(methodParams);
        public new IActionResult OnPostAddPatientToDatabase([FromBody] AddPatientToDatabaseMethodParams methodParams) => base.OnPostAddPatientToDatabase(methodParams);
        public new IActionResult OnPostAddSingleImageToDatabase([FromBody] AddSingleImageToDatabaseParams methodParams) => base.OnPostAddSingleImageToDatabase(methodParams);
        public new IActionResult OnPostAddTemplateImageToDatabase([FromBody] AddTemplateImageToDatabaseParams methodParams) => base.OnPostAddTemplateImageToDatabase(methodParams);
        public new IActionResult OnPostAddVolumeWorkupToDatabase([FromBody] AddVolumeWorkupToDatabaseParams methodParams) => base.OnPostAddVolumeWorkupToDatabase(methodParams);
        /// <summary>
        /// The delete handlers take a bare long without [FromBody], so the id is bound by name from
        /// form, route or query, for example customTemplateOrderId=42. A missing value binds as 0
        /// with no error, and a non-numeric one binds as 0 with a model-state error; either way the
        /// base is still called with 0.
        /// </summary>
        public new IActionResult OnPostDeleteCustomTemplateOrderFromDatabase(long customTemplateOrderId) => base.OnPostDeleteCustomTemplateOrderFromDatabase(customTemplateOrderId);
        public new IActionResult OnPostDeleteFavoriteProcedureFromDatabase(long favoriteProcedureId) => base.OnPostDeleteFavoriteProcedureFromDatabase(favoriteProcedureId);
        public new IActionResult OnPostDeleteVolumeWorkupFromDatabase(long workupId) => base.OnPostDeleteVolumeWorkupFromDatabase(workupId);
        /// <summary>
        /// Takes no request values, so the result depends only on what the base method reads for
        /// itself; any request body is ignored by this forwarder.
        /// </summary>
        public new IActionResult OnPostGetAllCustomTemplates() => base.OnPostGetAllCustomTemplates();
        public new IActionResult OnPostGetAllDeletedImages(long examId) => base.OnPostGetAllDeletedImages(examId);
        /// <summary>
        /// String patient ids are bound by name in the same way as the long ids; a missing value
        /// arrives as null and is passed on unchanged.
        /// </summary>
        public new IActionResult OnPostGetAllExamsForView(string patientId) => base.OnPostGetAllExamsForView(patientId);
        public new IActionResult OnPostGetAllHiddenImages(long examId) => base.OnPostGetAllHiddenImages(examId);
        /// <summary>
        /// GetAllImages takes an examId value, while the peek variant on the next line reads a
        /// GetAllImagesParams object from the JSON body instead.
        /// </summary>
        public new IActionResult OnPostGetAllImages(long examId) => base.OnPostGetAllImages(examId);
        public new IActionResult OnPostGetAllImagesForPeek([FromBody] GetAllImagesParams methodParams) => base.OnPostGetAllImagesForPeek(methodParams);
        public new IActionResult OnPostGetAICredentials() => base.OnPostGetAICredentials();
        public new IActionResult OnPostGetCustomTemplates() => base.OnPostGetCustomTemplates();
        public new IActionResult OnPostGetCustomTemplate(long customTemplateId) => base.OnPostGetCustomTemplate(customTemplateId);
        /// <summary>
        /// EmptyBodyBehavior.Allow lets a POST with no body bind methodParams as null instead of
        /// recording a model-binding error. The null check then picks the base overload without
        /// arguments. A body of "{}" binds a non-null object with default fields, so it reaches the
        /// overload that takes the parameters.
        /// </summary>
        public new IActionResult OnPostGetCustomTemplateOrders([FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] GetCustomTemplateOrdersParams? methodParams) => methodParams == null ? base.OnPostGetCustomTemplateOrders() : base.OnPostGetCustomTemplateOrders(methodParams);
        public new IActionResult OnPostGetDatabaseRevision() => base.OnPostGetDatabaseRevision();
        public new IActionResult OnPostGetExamImageCustomFilterLevel(long examImageId) => base.OnPostGetExamImageCustomFilterLevel(examImageId);
        public new IActionResult OnPostGetExamImageGrade(long examImageId) => base.OnPostGetExamImageGrade(examImageId);
        public new IActionResult OnPostGetExamImageJustification(long examImageId) => base.OnPostGetExamImageJustification(examImageId);
        public new IActionResult OnPostGetExamImageAnalysisId(long examImageId) => base.OnPostGetExamImageAnalysisId(examImageId);
        public new IActionResult OnPostGetExamImageSrc(long examImageId) => base.OnPostGetExamImageSrc(examImageId);
        public new IActionResult OnPostGetExamImages(long examId) => base.OnPostGetExamImages(examId);
        public new IActionResult OnPostGetExtractExamImageJustification(long examImageId) => base.OnPostGetExtractExamImageJustification(examImageId);
        public new IActionResult OnPostGetExtractExams(string patientId) => base.OnPostGetExtractExams(patientId);
        public new IActionResult OnPostGetFavoriteProcedures() => base.OnPostGetFavoriteProcedures();
        public new IActionResult OnPostGetFavoriteProceduresExtract() => base.OnPostGetFavoriteProceduresExtract();
        public new IActionResult OnPostGetFileUploadParameters([FromBody] GetFileUploadParametersParams methodParams) => base.OnPostGetFileUploadParameters(methodParams);
        public new IActionResult OnPostGetFirstExam([FromBody] GetFirstExamParams methodParams) => base.OnPostGetFirstExam(methodParams);
        /// <summary>
        /// An array binds from repeated keys or indexed keys: imageIds=3&amp;imageIds=7 and
        /// imageIds[0]=3&amp;imageIds[1]=7 both give [3, 7].
        /// </summary>
        public new IActionResult OnPostGetImagesByImagesId(long[] imageIds) => base.OnPostGetImagesByImagesId(imageIds);
        public new IActionResult OnPostGetImagesByPatientId(string patientId) => base.OnPostGetImagesByPatientId(patientId);
        public new IActionResult OnPostGetImagesForDashboard([FromBody] GetImagesForDashboardParams methodParams) => base.OnPostGetImagesForDashboard(methodParams);
        public new IActionResult OnPostGetInternalPatientId(string externalId) => base.OnPostGetInternalPatientId(externalId);
        /// <summary>
        /// GetNextExam and GetPreviousExam read the same GetExamParams shape from the body and
        /// differ only in the base method they reach.
        /// </summary>
        public new IActionResult OnPostGetNextExam([FromBody] GetExamParams methodParams) => base.OnPostGetNextExam(methodParams);
        public new IActionResult OnPostGetNonDeletedImagesForExam(long examId) => base.OnPostGetNonDeletedImagesForExam(examId);
        public new IActionResult OnPostGetNonHiddenExamsForClaimAttachment(string patientId) => base.OnPostGetNonHiddenExamsForClaimAttachment(patientId);
        public new IActionResult OnPostGetNonHiddenExamsForView(string patientId) => base.OnPostGetNonHiddenExamsForView(patientId);
        public new IActionResult OnPostGetNonHiddenExamsForPeek(string patientId) => base.OnPostGetNonHiddenExamsForPeek(patientId);
        public new IActionResult OnPostGetNonHiddenNonDeletedImagesForExam(long examId) => base.OnPostGetNonHiddenNonDeletedImagesForExam(examId);
        public new IActionResult OnPostGetPatient(string patientId) => base.OnPostGetPatient(patientId);
        public new IActionResult OnPostGetPatientExams(string patientId) => base.OnPostGetPatientExams(patientId);
        /// <summary>
        /// The single lookup takes a numeric patient id, while the list forms below take patient
        /// ids as strings, so a caller must send the matching form for each.
        /// </summary>
        public new IActionResult OnPostGetPatientExternalId(long patientId) => base.OnPostGetPatientExternalId(patientId);
        public new IActionResult OnPostGetPatientExternalIds(string[] patientIds) => base.OnPostGetPatientExternalIds(patientIds);
        public new IActionResult OnPostGetPatientImages(string patientId) => base.OnPostGetPatientImages(patientId);
        public new IActionResult OnPostGetPatients() => base.OnPostGetPatients();
        /// <summary>
        /// The two exam-id queries share the string[] input; one forwards to the base method for
        /// all exam ids and the other to the one for non-hidden exam ids.
        /// </summary>
        public new IActionResult OnPostGetPatientsExamIds(string[] patientIds) => base.OnPostGetPatientsExamIds(patientIds);
        public new IActionResult OnPostGetPatientsNonHiddenExamIds(string[] patientIds) => base.OnPostGetPatientsNonHiddenExamIds(patientIds);
        public new IActionResult OnPostGetPreviousExam([FromBody] GetExamParams methodParams) => base.OnPostGetPreviousExam(methodParams);
        public new IActionResult OnPostGetVolumeWorkups(long examImageId) => base.OnPostGetVolumeWorkups(examImageId);
        /// <summary>
        /// The set handler reads a JSON body, while GetAICredentials above takes nothing; both
        /// forward to the base unchanged.
        /// </summary>
        public new IActionResult OnPostSetAICredentials([FromBody] SetAICredentialsParams methodParams) => base.OnPostSetAICredentials(methodParams);
        public new IActionResult OnPostSetCustomTemplateIsHidden([FromBody] SetCustomTemplateIsHiddenParams methodParams) => base.OnPostSetCustomTemplateIsHidden(methodParams);
        public new IActionResult OnPostSetExamDate([FromBody] SetExamDateParams methodParams) => base.OnPostSetExamDate(methodParams);
        public new IActionResult OnPostSetExamImageAnalysisId([FromBody] SetExamImageAnalysisIdParams methodParams) => base.OnPostSetExamImageAnalysisId(methodParams);
        public new IActionResult OnPostSetExamImageCustomFilterLevel([FromBody] SetExamImageCustomFilterLevelParams methodParams) => base.OnPostSetExamImageCustomFilterLevel(methodParams);
        public new IActionResult OnPostSetExamImageJustification([FromBody] SetExamImageJustificationParams methodParams) => base.OnPostSetExamImageJustification(methodParams);
        public new IActionResult OnPostSetExamImageGrade([FromBody] SetExamImageGradeParams methodParams) => base.OnPostSetExamImageGrade(methodParams);
        public new IActionResult OnPostSetExamIsDeleted([FromBody] SetExamIsDeletedParams methodParams) => base.OnPostSetExamIsDeleted(methodParams);
        public new IActionResult OnPostSetExamName([FromBody] SetExamNameParams methodParams) => base.OnPostSetExamName(methodParams);
        /// <summary>
        /// SetExamPatient and SetExamsPatient read different body types, so a request sent to the
        /// wrong handler name fails to bind rather than being converted.
        /// </summary>
        public new IActionResult OnPostSetExamPatient([FromBody] SetExamPatientParams methodParams) => base.OnPostSetExamPatient(methodParams);
        public new IActionResult OnPostSetExamsPatient([FromBody] SetExamsPatientParams methodParams) => base.OnPostSetExamsPatient(methodParams);
        public new IActionResult OnPostSetImageAdditionalData([FromBody] SetImageAdditionalDataParams methodParams) => base.OnPostSetImageAdditionalData(methodParams);
        public new IActionResult OnPostSetImageAnnotations([FromBody] SetImageAnnotationsParams methodParams) => base.OnPostSetImageAnnotations(methodParams);
        public new IActionResult OnPostSetImageCalibration([FromBody] SetImageCalibrationParams methodParams) => base.OnPostSetImageCalibration(methodParams);
        public new IActionResult OnPostSetImageGammaContrast([FromBody] SetImageGammaContrastParams methodParams) => base.OnPostSetImageGammaContrast(methodParams);
        public new IActionResult OnPostSetImageBlackWhiteLevels([FromBody] SetImageBlackWhiteLevelsParams methodParams) => base.OnPostSetImageBlackWhiteLevels(methodParams);
        /// <summary>
        /// The deleted and hidden flags of images each have their own handler and their own
        /// parameter type; neither handler touches the other flag.
        /// </summary>
        public new IActionResult OnPostSetImageIsDeleted([FromBody] SetImageIsDeletedParams methodParams) => base.OnPostSetImageIsDeleted(methodParams);
        public new IActionResult OnPostSetImageIsHidden([FromBody] SetImageIsHiddenParams methodParams) => base.OnPostSetImageIsHidden(methodParams);
        public new IActionResult OnPostSetImageMeasurements([FromBody] SetImageMeasurementsParams methodParams) => base.OnPostSetImageMeasurements(methodParams);
        public new IActionResult OnPostSetImageOneClick([FromBody] SetImageOneClickParams methodParams) => base.OnPostSetImageOneClick(methodParams);
        public new IActionResult OnPostSetImageTeeth([FromBody] SetImageTeethParams methodParams) => base.OnPostSetImageTeeth(methodParams);
        public new IActionResult OnPostSetImageTemplateIndex([FromBody] SetImageTemplateIndexParams methodParams) => base.OnPostSetImageTemplateIndex(methodParams);
        /// <summary>
        /// The handler name comes from the method name, SetImageTemplateIndexTransformation, not
        /// from the parameter type name, so callers must use the full word.
        /// </summary>
        public new IActionResult OnPostSetImageTemplateIndexTransformation([FromBody] SetImageTemplateIndexTransformParams methodParams) => base.OnPostSetImageTemplateIndexTransformation(methodParams);
        public new IActionResult OnPostSetPageData([FromBody] SetPageDataParams methodParams) => base.OnPostSetPageData(methodParams);
        public new IActionResult OnPostSetVolumeWorkup([FromBody] SetVolumeWorkupParams methodParams) => base.OnPostSetVolumeWorkup(methodParams);
        public new IActionResult OnPostUpdateCustomTemplate([FromBody] UpdateCustomTemplateParams methodParams) => base.OnPostUpdateCustomTemplate(methodParams);
        /// <summary>
        /// PatientData is not marked [FromBody], so its properties are bound from form fields,
        /// route values or the query by property name, with or without the patientData. prefix. A
        /// JSON body is not read, and properties not found keep their defaults.
        /// </summary>
        public new IActionResult OnPostUpdatePatient(PatientData patientData) => base.OnPostUpdatePatient(patientData);
        /// <summary>
        /// Bound the same way as UpdatePatient: ProviderData is filled from form, route or query
        /// values by property name, not from a JSON body.
        /// </summary>
        public new IActionResult OnPostUpdateProvider(ProviderData provider) => base.OnPostUpdateProvider(provider);
        /// <summary>
        /// Appears after the update handlers, but Razor Pages matches handlers by name, so its
        /// position has no effect on which request reaches it.
        /// </summary>
        public new IActionResult OnPostGetPatientsByFirstLast([FromBody] GetPatientsByFirstLastParams methodParams) => base.OnPostGetPatientsByFirstLast(methodParams);
    }
}
