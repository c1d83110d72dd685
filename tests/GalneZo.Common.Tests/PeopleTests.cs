using System;
using System.Linq;
using GalneZo.Common.DataAccess;
using GalneZo.Common.Models;
using Xunit;

namespace GalneZo.Common.Tests
{
    [Collection("Database")]
    public class PeopleTests
    {
        [Fact]
        public void Organization_location_and_online_user_are_found_by_their_external_ids()
        {
            var seed = Seed.Office();
            var tag = Guid.NewGuid().ToString("N");
            ExternalOrganization.AddExternalOrganization("org-" + tag, seed.OrganizationId);
            ExternalLocation.AddExternalLocation("loc-" + tag, seed.LocationId);
            ExternalOnlineUser.AddExternalOnlineUser("user-" + tag, seed.OnlineUserId);

            Assert.True(ExternalOrganization.DoesExternalOrganizationExist("org-" + tag, out var organizationId));
            Assert.Equal(seed.OrganizationId, organizationId);
            Assert.True(ExternalLocation.DoesExternalLocationExist("loc-" + tag, out var locationId));
            Assert.Equal(seed.LocationId, locationId);
            Assert.True(ExternalOnlineUser.DoesExternalOnlineUserExist("user-" + tag, out var onlineUserId));
            Assert.Equal(seed.OnlineUserId, onlineUserId);
            Assert.Equal("loc-" + tag, ExternalLocation.GetExternalId(seed.LocationId));
            Assert.Equal("user-" + tag, ExternalOnlineUser.GetExternalId(seed.OnlineUserId));
            Assert.False(ExternalOrganization.DoesExternalOrganizationExist("none-" + tag, out _));

            Organization.UpdateOrganization(seed.OrganizationId, "smile", "Smile Dental AS");
            Location.UpdateLocation(seed.LocationId, seed.OrganizationId, "north", "North Street", "UTC");
            OnlineUser.UpdateOnlineUser(seed.OnlineUserId, seed.OrganizationId, "ann@smile.no", null, "Berg", "ann-" + tag);
            var organization = new OrganizationData(seed.OrganizationId, true);
            Assert.Equal("org-" + tag, organization.OrganizationId);
            Assert.Equal("Smile Dental AS", organization.Name);
            Assert.Equal("North Street", new Location(seed.LocationId).Name);
            var onlineUser = new OnlineUser(seed.OnlineUserId);
            Assert.Equal(string.Empty, onlineUser.FirstName);
            Assert.Equal("ann-" + tag, onlineUser.Username);
            Assert.True(OnlineUser.DoesOnlineUserExist("ann-" + tag, out var byName));
            Assert.Equal(seed.OnlineUserId, byName);
        }

        [Fact]
        public void Organization_location_and_online_user_are_added_with_the_ids_an_outside_system_gives()
        {
            var organizationId = 900000 + new Random().Next(99999);
            Organization.AddOrganization(organizationId, "given", "Given Dental");
            Location.AddLocation(organizationId * 10L, organizationId, "given", "Given Street", "UTC");
            OnlineUser.AddOnlineUser(organizationId * 10L, organizationId, "given@example.com", "Gi", "Ven", "given" + organizationId);

            Assert.True(Organization.DoesOrganizationExist(organizationId));
            Assert.True(Location.DoesLocationExist(organizationId * 10L));
            Assert.True(OnlineUser.DoesOnlineUserExist(organizationId * 10L));
            Assert.Equal(organizationId, new Location(organizationId * 10L).OrganizationId);
        }

        [Fact]
        public void Patients_are_added_found_updated_and_deleted()
        {
            var seed = Seed.Office();
            var tag = Guid.NewGuid().ToString("N");
            var patient = new Patient(seed.PatientId);
            Assert.Equal("Nordmann", patient.LastName);
            Assert.Equal(new DateTime(1980, 5, 17), patient.DateOfBirth);

            ExternalPatient.AddExternalPatient("pat-" + tag, seed.PatientId);
            Assert.True(ExternalPatient.DoesExternalPatientExist("pat-" + tag, out var patientId));
            Assert.Equal(seed.PatientId, patientId);
            Assert.Equal(seed.PatientId, ExternalPatient.GetInternalId("pat-" + tag));
            Assert.Equal("pat-" + tag, ExternalPatient.GetExternalId(seed.PatientId));
            Assert.Equal(-1, ExternalPatient.GetInternalId("none-" + tag));

            var givenId = Patient.AddPatient(seed.OrganizationId, "Ola", null, "Hansen", "Ola", null, null, null, null);
            Patient.UpdatePatient(givenId, seed.OrganizationId, "Ola", "Jon", "Hansen", null, "Mr", null, "M", new DateTime(2001, 2, 3, 0, 0, 0, DateTimeKind.Utc));
            var updated = new PatientData(givenId, false);
            Assert.Equal("Jon", updated.MiddleName);
            Assert.Equal(new DateTime(2001, 2, 3, 0, 0, 0, DateTimeKind.Utc).ToEpochMilliseconds(), updated.DateOfBirth);

            Assert.Equal(new[] { seed.PatientId, givenId }, Patient.GetPatientsByOrganizationId(seed.OrganizationId).OrderBy(i => i));
            Assert.Equal(new[] { givenId }, Patient.GetPatientsForOrganizationByQuery(seed.OrganizationId, "hans"));
            Assert.Equal(1, Patient.GetUnlinkedPatientsTotalByOrganizationId(seed.OrganizationId));
            Assert.Equal(seed.OrganizationId, Patient.GetOrganizationIdForPatient(givenId));

            Patient.DeletePatient(givenId);
            Assert.False(Patient.DoesPatientExist(givenId));
        }

        [Fact]
        public void Providers_are_added_with_external_ids_updated_and_hidden()
        {
            var seed = Seed.Office();
            var tag = Guid.NewGuid().ToString("N");
            ExternalProvider.AddExternalProvider("prov-" + tag, seed.ProviderId);
            Assert.True(ExternalProvider.DoesExternalProviderExist("prov-" + tag, out var providerId));
            Assert.Equal(seed.ProviderId, providerId);
            Assert.Equal(seed.ProviderId, ExternalProvider.GetInternalId("prov-" + tag));
            Assert.Equal("prov-" + tag, ExternalProvider.GetExternalId(seed.ProviderId));

            var hiddenId = seed.ProviderId + 1000000;
            Provider.AddProvider(hiddenId, seed.OrganizationId, "Old", null, "Doc", null, "OD", false);
            Provider.UpdateProvider(hiddenId, seed.OrganizationId, "Old", "M", "Doc", "Dr.", "OD", true);

            Assert.True(Provider.DoesProviderExist(hiddenId));
            Assert.True(new Provider(hiddenId).IsHidden);
            Assert.Equal(string.Empty, new Provider(seed.ProviderId).MiddleName);
            Assert.Equal(seed.OrganizationId, Provider.GetOrganizationIdForProvider(hiddenId));
            Assert.Equal(new[] { seed.ProviderId }, Provider.GetNonHiddenProvidersForOrganization(seed.OrganizationId));
        }
    }
}
