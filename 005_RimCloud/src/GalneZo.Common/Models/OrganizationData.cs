/*
 * Builds an organization transfer object with its alias and name from the Organization entity.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OrganizationData
    {
        public string OrganizationId { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }

        public OrganizationData() { }

        public OrganizationData(int organizationId, bool useExternalIds)
        {
            var organization = new Organization(organizationId);

            // The id comes from the constructor argument rather than the entity, converted
            // externally or as the plain int string.
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(organizationId) : organizationId.ToString();
            Alias = organization.Alias;
            Name = organization.Name;
        }
    }
}
