/*
 * Calls the update methods for organization, location and online user on seeded rows and reads
 * them back, and lists unlinked patients without paging.
 */
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    [Collection("Database")]
    public class PeopleTests
    {
        // SetPageData on every page load after the first: the organization, location and online user exist and are updated.
        [Fact]
        public void Organization_location_and_online_user_that_exist_are_updated()
        {
            var seed = Seed.Office();
            Organization.UpdateOrganization(seed.OrganizationId, "smile", "Smile Dental AS");
            Location.UpdateLocation(seed.LocationId, seed.OrganizationId, "north", "North Street", "UTC");
            // The username is built from the seeded id, so it differs between tests.
            OnlineUser.UpdateOnlineUser(seed.OnlineUserId, seed.OrganizationId, "ann@smile.no", null, "Berg", "ann-" + seed.OnlineUserId);

            Assert.Equal("Smile Dental AS", new OrganizationData(seed.OrganizationId, false).Name);
            var location = new Location(seed.LocationId);
            Assert.Equal(("North Street", "UTC"), (location.Name, location.Timezone));
            Assert.Equal("ann-" + seed.OnlineUserId, new OnlineUser(seed.OnlineUserId).Username);
        }

        // Without a page number and page size, every unlinked patient.
        [Fact]
        public void Unlinked_patients_are_listed_without_paging()
        {
            var seed = Seed.Office();
            var patientId = Patient.AddPatient(seed.OrganizationId, "Ola", null, "Nordmann", "M", null);

            // The seed's patient comes before the one added here, so the list is expected in the
            // order of creation.
            Assert.Equal(new[] { seed.PatientId, patientId }, Patient.GetUnlinkedPatientsByOrganizationId(seed.OrganizationId, null, null));
        }
    }
}
