/*
 * Holds an upload identifier, a set of URLs and a method string.
 */
namespace GalneZo.Common.Models
{
    public class FileUploadParameters
    {
        public string Guid { get; set; }
        public string[] Urls { get; set; }
        public string Method { get; set; }
    }
}
