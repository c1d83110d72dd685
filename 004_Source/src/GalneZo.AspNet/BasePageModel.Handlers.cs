using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;

namespace GalneZo.AspNet
{
    public partial class BasePageModel
    {
        protected IActionResult OnPostGetPatientsByFirstLast(GetPatientsByFirstLastParams methodParams)
        {
            Logger.LogDebug("GetPatientsByFirstLast called.");

            // A missing organization in the session surfaces as an exception, not as an error
            // result.
            if (SessionVariables.OrganizationId == null)
                throw new NullReferenceException();

            return new JsonResult(Patient.GetPatientsForOrganizationByFirstLast(SessionVariables.OrganizationId.Value, methodParams.FirstName, methodParams.LastName));
        }

        protected IActionResult OnPostGetFileUploadParameters(GetFileUploadParametersParams methodParams)
        {
            Logger.LogDebug("GetFileUploadParameters called.");

            // The internal id is both the one checked for permission and the one placed in the
            // URL.
            long patientId = GetInternalPatientId(methodParams.PatientId);

            if (!CheckPatientPermission(patientId))
                return Forbid();

            // On premises both files go in one multipart POST to the FileUpload branch, which reads this query.
            Guid guid = Guid.NewGuid();
            // The guid and the numeric id contain only hex digits, hyphens and digits, so only the
            // content types are escaped.
            string url = $"/FileUpload?Guid={guid}&PatientId={patientId}&ImageContentType={Uri.EscapeDataString(methodParams.ImageContentType)}&ThumbContentType={Uri.EscapeDataString(methodParams.ThumbContentType)}";

            return new JsonResult(new FileUploadParameters { Guid = guid.ToString(), Urls = new[] { url }, Method = "POST" });
        }

        protected IActionResult OnPostSetAICredentials(SetAICredentialsParams methodParams)
        {
            Logger.LogDebug("SetAICredentials called.");

            // Kept in the session, so the provider and credentials last only as long as that
            // session.
            SessionVariables.AIProvider = methodParams.Provider;
            SessionVariables.AICredentials = methodParams.Credentials;

            return Ok();
        }

        protected IActionResult Ok()
        {
            return new OkResult();
        }

        /// <summary>
        /// The address the browser loads an image from: the /Image branch of this site.
        /// </summary>
        public string? GetImageSrc(long examImageId, string? imagePath)
        {
            // The address depends on examImageId alone. The path argument does not change it.
            return $"/Image?Id={examImageId}";
        }

        /// <summary>
        /// The address the browser loads a thumbnail from: the /Thumbnail branch of this site.
        /// </summary>
        public string? GetThumbnailSrc(long examImageId, string? thumbnailPath)
        {
            return $"/Thumbnail?Id={examImageId}";
        }
    }
}
