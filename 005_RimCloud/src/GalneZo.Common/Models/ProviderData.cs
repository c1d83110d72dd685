/*
 * Builds a provider transfer object from the Provider entity for an id, copying the names, title,
 * short name and hidden flag.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ProviderData
    {
        public string ProviderId { get; set; }
        public string OrganizationId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string ShortName { get; set; }
        public bool IsHidden { get; set; }

        public ProviderData() { }

        /// <summary>
        /// useExternalIds chooses between the ExternalProvider and ExternalOrganization lookups and
        /// the numeric ids' ToString for ProviderId and OrganizationId; every other field is copied
        /// the same way in both modes.
        /// </summary>
        public ProviderData(long providerId, bool useExternalIds)
        {
            var provider = new Provider(providerId);

            ProviderId = useExternalIds ? ExternalProvider.GetExternalId(provider.ProviderId) : provider.ProviderId.ToString();
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(provider.OrganizationId) : provider.OrganizationId.ToString();
            FirstName = provider.FirstName;
            MiddleName = provider.MiddleName;
            LastName = provider.LastName;
            Title = provider.Title;
            ShortName = provider.ShortName;
            IsHidden = provider.IsHidden;
        }
    }
}
