/*
 * Exposes one ConvertedPatient row as typed read-only properties, mapping an internal patient in
 * an organization to the external ID and system it came from.
 */
using System;
using System.Data;
using System.Data.Common;
using VistaDB.DDA;
using VistaDB.Provider;

namespace GalneZo.Common.DataAccess
{
    public class ConvertedPatient : TableRowBase
    {
        public ConvertedPatient(long id)
            : base(id)
        {
        }

        public long ConvertedPatientId => Id;

        public int OrganizationId => (int)DataRow["OrganizationID"];

        public long PatientId => (long)DataRow["PatientID"];

        public string ExternalId => (string)DataRow["ExternalID"];

        public string ExternalSystemId => (string)DataRow["ExternalSystemID"];

        /// <summary>
        /// The conversion date is marked as UTC; the stored value itself is not shifted.
        /// </summary>
        public DateTime ConversionDate => DateTime.SpecifyKind((DateTime)DataRow["ConversionDate"], DateTimeKind.Utc);

        protected override String TableName => "ConvertedPatient";

        protected override String PrimaryKeyName => "ConvertedPatientID";
    }
}
