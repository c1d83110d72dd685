/*
 * Copies a custom template order entity, built from its id, into a transfer object with the
 * organization, location and template values as strings.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class CustomTemplateOrderData
    {
        public long CustomTemplateOrderId { get; set; }
        public string OrganizationId { get; set; }
        public string LocationId { get; set; }
        public string Template { get; set; }
        public long? CustomTemplateId { get; set; }
        public string Name { get; set; }
        public int[] CustomOrder { get; set; }

        public CustomTemplateOrderData() { }

        /// <summary>
        /// Always uses internal ids turned into strings, since there is no external-id mode here;
        /// CustomOrder and CustomTemplateId are taken as the entity holds them.
        /// </summary>
        public CustomTemplateOrderData(long customTemplateOrderId)
        {
            var customTemplateOrder = new CustomTemplateOrder(customTemplateOrderId);

            CustomTemplateOrderId = customTemplateOrder.CustomTemplateOrderId;
            OrganizationId = customTemplateOrder.OrganizationId.ToString();
            LocationId = customTemplateOrder.LocationId.ToString();
            Template = customTemplateOrder.Template.ToString();
            CustomTemplateId = customTemplateOrder.CustomTemplateId;
            Name = customTemplateOrder.Name;
            CustomOrder = customTemplateOrder.CustomOrder;
        }
    }
}
