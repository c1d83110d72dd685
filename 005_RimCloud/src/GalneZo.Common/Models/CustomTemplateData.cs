/*
 * Builds a transfer copy of a custom template from the CustomTemplate entity for a given id,
 * turning numeric ids into strings. With useExternalIds, the organization, location and user ids
 * go through the ExternalOrganization, ExternalLocation and ExternalOnlineUser lookups instead of
 * ToString.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class CustomTemplateData
    {
        public long CustomTemplateId { get; set; }
        public string OrganizationId { get; set; }
        public string LocationId { get; set; }
        public string OnlineUserId { get; set; }
        public string Name { get; set; }
        public string ProcedureCode { get; set; }
        public string Category { get; set; }
        public string ProcedureOptions { get; set; }
        public string Template { get; set; }
        public bool IsHidden { get; set; }

        /// <summary>
        /// Leaves every property at its default, for callers that set them directly.
        /// </summary>
        public CustomTemplateData() { }

        public CustomTemplateData(long customTemplateId, bool useExternalIds) : this(new CustomTemplate(customTemplateId), useExternalIds) { }

        private CustomTemplateData(CustomTemplate customTemplate, bool useExternalIds)
        {
            CustomTemplateId = customTemplate.CustomTemplateId;
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(customTemplate.OrganizationId) : customTemplate.OrganizationId.ToString();
            LocationId = useExternalIds ? ExternalLocation.GetExternalId(customTemplate.LocationId) : customTemplate.LocationId.ToString();
            // OnlineUserId is optional. In external mode a missing user gives null without any
            // lookup, while in internal mode Nullable ToString gives an empty string.
            OnlineUserId = useExternalIds ? (customTemplate.OnlineUserId.HasValue ? ExternalOnlineUser.GetExternalId(customTemplate.OnlineUserId.Value) : null) : customTemplate.OnlineUserId.ToString();
            Name = customTemplate.Name;
            ProcedureCode = customTemplate.ProcedureCode;
            Category = customTemplate.ExamCategory.ToString();
            ProcedureOptions = customTemplate.ProcedureOptions;
            Template = customTemplate.Template;
            IsHidden = customTemplate.IsHidden;
        }
    }
}
