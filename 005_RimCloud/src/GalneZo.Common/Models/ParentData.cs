/*
 * Holds a user id, a primary provider id and a country code as strings.
 */
namespace GalneZo.Common.Models
{
    public class ParentData
    {
        public string OnlineUserId { get; set; }
        public string PrimaryProviderId { get; set; }
        public string CountryCode { get; set; }
    }
}
