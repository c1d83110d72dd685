/*
 * Plain holder for the application version, build date and time strings, and the country code and
 * tooth notation settings.
 */
namespace GalneZo.Common.Models
{
    public class AppData
    {
        public string Version { get; set; }
        public string BuildDate { get; set; }
        public string BuildTime { get; set; }
        public string CountryCode { get; set; }
        public string ToothNotation { get; set; }
    }
}
