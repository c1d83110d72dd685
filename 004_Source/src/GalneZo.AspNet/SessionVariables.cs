/*
 * Gives typed properties over fixed session keys for the signed-in user, organization, location,
 * timezone and AI settings. Every getter and setter goes straight to the session with no caching,
 * and setting null removes the key. Because SetString resolves to this namespace's null-aware
 * overload, that holds for strings as well as the int and long keys.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;

namespace GalneZo.AspNet;

public class SessionVariables
{
    private readonly ISession _session;

    /// <summary>
    /// Needs a current HttpContext, so it can only be built while a request is running. The session
    /// is captured once and then used for this object's whole life.
    /// </summary>
    public SessionVariables(IHttpContextAccessor httpContextAccessor)
    {
        if (httpContextAccessor.HttpContext == null)
            throw new NullReferenceException();

        _session = httpContextAccessor.HttpContext.Session;
    }

    public string? AuthUserId
    {
        get => _session.GetString("AuthUserId");
        set => _session.SetString("AuthUserId", value);
    }

    public string? AuthToken
    {
        get => _session.GetString("AuthToken");
        set => _session.SetString("AuthToken", value);
    }

    public string? ExternalOrganizationId
    {
        get => _session.GetString("ExternalOrganizationId");
        set => _session.SetString("ExternalOrganizationId", value);
    }

    /// <summary>
    /// Stored through the 4-byte int helpers, while LocationId and OnlineUserId use the 8-byte long
    /// helpers; a key written with one width reads as null with the other.
    /// </summary>
    public int? OrganizationId
    {
        get => _session.GetInt("OrganizationId");
        set => _session.SetInt("OrganizationId", value);
    }

    public long? LocationId
    {
        get => _session.GetLong("LocationId");
        set => _session.SetLong("LocationId", value);
    }

    public long? OnlineUserId
    {
        get => _session.GetLong("OnlineUserId");
        set => _session.SetLong("OnlineUserId", value);
    }

    public string? Timezone
    {
        get => _session.GetString("Timezone");
        set => _session.SetString("Timezone", value);
    }

    public string? AIProvider
    {
        get => _session.GetString("AIProvider");
        set => _session.SetString("AIProvider", value);
    }

    public string? AICredentials
    {
        get => _session.GetString("AICredentials");
        set => _session.SetString("AICredentials", value);
    }

    /// <summary>
    /// The attributes let callers use these four properties without null checks once this method
    /// returns.
    /// </summary>
    [MemberNotNull(nameof(OrganizationId))]
    [MemberNotNull(nameof(LocationId))]
    [MemberNotNull(nameof(OnlineUserId))]
    [MemberNotNull(nameof(Timezone))]
    public void VerifySession()
    {
        // An empty Timezone fails the check just as a missing one does. The auth and AI fields are
        // not checked at all.
        if (!OrganizationId.HasValue || !LocationId.HasValue || !OnlineUserId.HasValue ||
            string.IsNullOrEmpty(Timezone))
        {
            throw new NullReferenceException();
        }
    }
}
