/*
 * Builds a user transfer object from the OnlineUser entity for an id, copying the email and name
 * fields as they are.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class OnlineUserData
    {
        public string OnlineUserId { get; set; }
        public string OrganizationId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }

        public OnlineUserData() { }

        /// <summary>
        /// useExternalIds chooses, for both the user and organization ids, between the
        /// ExternalOnlineUser and ExternalOrganization lookups and the numeric id's ToString; no
        /// other field depends on it.
        /// </summary>
        public OnlineUserData(long onlineUserId, bool useExternalIds)
        {
            var onlineUser = new OnlineUser(onlineUserId);

            OnlineUserId = useExternalIds ? ExternalOnlineUser.GetExternalId(onlineUser.OnlineUserId) : onlineUser.OnlineUserId.ToString();
            OrganizationId = useExternalIds ? ExternalOrganization.GetExternalId(onlineUser.OrganizationId) : onlineUser.OrganizationId.ToString();
            Email = onlineUser.Email;
            FirstName = onlineUser.FirstName;
            LastName = onlineUser.LastName;
            Username = onlineUser.Username;
        }
    }
}
