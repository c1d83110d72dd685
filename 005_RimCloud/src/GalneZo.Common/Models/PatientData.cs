/*
 * Builds a patient transfer object from the Patient entity for an id, copying the name fields,
 * title, suffix and gender unchanged.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class PatientData
    {
        public string PatientId { get; set; }
        public string OrganizationId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string PreferredName { get; set; }
        public string Title { get; set; }
        public string NameSuffix { get; set; }
        public string Gender { get; set; }
        public long? DateOfBirth { get; set; }

        public PatientData() { }

        /// <summary>
        /// With useExternalIds, the patient and organization ids go through the ExternalPatient and
        /// ExternalOrganization lookups; otherwise the numeric ids become strings.
        /// </summary>
        public PatientData(long patientId, bool useExternalIds)
        {
            var patient = new Patient(patientId);

            PatientId = useExternalIds ? ExternalPatient.GetExternalId(patient.PatientId) : patient.PatientId.ToString();
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(patient.OrganizationId) : patient.OrganizationId.ToString();
            FirstName = patient.FirstName;
            MiddleName = patient.MiddleName;
            LastName = patient.LastName;
            PreferredName = patient.PreferredName;
            Title = patient.Title;
            NameSuffix = patient.NameSuffix;
            Gender = patient.Gender;
            // The date of birth becomes milliseconds since 1970 UTC through ToEpochMilliseconds,
            // with fractions of a millisecond truncated.
            DateOfBirth = patient.DateOfBirth.ToEpochMilliseconds();
        }
    }
}
