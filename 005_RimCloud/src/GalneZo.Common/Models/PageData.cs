/*
 * Groups the organization, location, user and patient transfer objects into one container.
 */
namespace GalneZo.Common.Models
{
    public class PageData
    {
        public OrganizationData Organization { get; set; }
        public LocationData Location { get; set; }
        public OnlineUserData OnlineUser { get; set; }
        public PatientData Patient { get; set; }
    }
}
