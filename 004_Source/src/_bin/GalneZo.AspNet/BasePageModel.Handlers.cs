using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GalneZo.AspNet.MethodParams;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet
{
    public partial class BasePageModel
    {
        protected IActionResult OnPostGetPatientsByFirstLast(GetPatientsByFirstLastParams methodParams)
        {
            Logger.LogDebug("GetPatientsByFirstLast called.");

            if (SessionVariables.OrganizationId == null)
                throw new NullReferenceException();

            return new JsonResult(Patient.GetPatientsForOrganizationByFirstLast(SessionVariables.OrganizationId.Value, methodParams.FirstName, methodParams.LastName));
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
