/*
 * Exposes one ConvertedExamImage row as typed read-only properties, tying an internal exam image,
 * its exam, patient and organization to the external ID and system it was converted from.
 */
using System;
using System.Data;
using System.Data.Common;
using VistaDB.DDA;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public class ConvertedExamImage : TableRowBase
    {
        public ConvertedExamImage(long id)
            : base(id)
        {
        }

        public long ConvertedExamImageId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long PatientId => (long)DataRow["PatientID"];

        public long ExamId => (long)DataRow["ExamID"];

        public long ExamImageId => (long)DataRow["ExamImageID"];

        /// <summary>
        /// The category column goes through Convert.ToInt16 so that any integral type the provider
        /// returns converts before the enum cast.
        /// </summary>
        public ImageCategory ImageCategory => (ImageCategory)Convert.ToInt16(DataRow["ImageCategoryID"]);

        /// <summary>
        /// Acquisition and conversion dates are marked as UTC without shifting the stored value.
        /// </summary>
        public DateTime AcquisitionDate => DateTime.SpecifyKind((DateTime)DataRow["AcquisitionDate"], DateTimeKind.Utc);

        public string ExternalId => (string)DataRow["ExternalID"];

        public string ExternalSystemId => (string)DataRow["ExternalSystemID"];

        public DateTime ConversionDate => DateTime.SpecifyKind((DateTime)DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override String TableName => "ConvertedExamImage";

        protected override String PrimaryKeyName => "ConvertedExamImageID";
    }
}
