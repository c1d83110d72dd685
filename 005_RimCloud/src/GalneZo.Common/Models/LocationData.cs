/*
 * Builds a location transfer object from the Location entity for an id. The location and
 * organization ids are either external, through ExternalLocation and ExternalOrganization, or the
 * internal numeric ids as strings.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class LocationData
    {
        public string LocationId { get; set; }
        public string OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Timezone { get; set; }

        public LocationData() { }

        /// <summary>
        /// Alias, Name and Timezone are copied unchanged whatever useExternalIds is.
        /// </summary>
        public LocationData(long locationId, bool useExternalIds)
        {
            var location = new Location(locationId);

            LocationId = useExternalIds ? ExternalLocation.GetExternalId(location.LocationId) : location.LocationId.ToString();
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(location.OrganizationId) : location.OrganizationId.ToString();
            Alias = location.Alias;
            Name = location.Name;
            Timezone = location.Timezone;
        }
    }
}
