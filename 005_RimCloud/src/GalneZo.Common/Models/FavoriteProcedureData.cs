/*
 * Copies a FavoriteProcedure entity, built from its id, into a transfer object with the
 * organization and location ids as strings.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class FavoriteProcedureData
    {
        public long FavoriteProcedureId { get; set; }
        public string OrganizationId { get; set; }
        public string LocationId { get; set; }
        public string Name { get; set; }
        public string ProcedureCode { get; set; }
        public long? CustomTemplateId { get; set; }

        public FavoriteProcedureData() { }

        /// <summary>
        /// There is no external-id option here, so OrganizationId and LocationId are always the
        /// entity's numeric ids turned into strings with ToString; CustomTemplateId is copied as
        /// is.
        /// </summary>
        public FavoriteProcedureData(long favoriteProcedureId)
        {
            var favoriteProcedure = new FavoriteProcedure(favoriteProcedureId);

            FavoriteProcedureId = favoriteProcedure.FavoriteProcedureId;
            OrganizationId = favoriteProcedure.OrganizationId.ToString();
            LocationId = favoriteProcedure.LocationId.ToString();
            Name = favoriteProcedure.Name;
            ProcedureCode = favoriteProcedure.ProcedureCode;
            CustomTemplateId = favoriteProcedure.CustomTemplateId;
        }
    }
}
