/*
 * Adds nullable int, long and string helpers on ISession where storing null removes the key
 * instead of storing a value.
 */
using Microsoft.AspNetCore.Http;

namespace GalneZo.AspNet;

public static class SessionExtensions
{
    public static int? GetInt(this ISession session, string key)
    {
        return session.GetInt32(key);
    }

    public static void SetInt(this ISession session, string key, int? value)
    {
        if (!value.HasValue)
        {
            session.Remove(key);
        }
        else
        {
            session.SetInt32(key, value.Value);
        }
    }

    public static void SetString(this ISession session, string key, string? value)
    {
        if (value == null)
        {
            session.Remove(key);
        }
        else
        {
            // The call is fully qualified so it reaches the framework's SetString and does not
            // recurse into this same-named overload.
            Microsoft.AspNetCore.Http.SessionExtensions.SetString(session, key, value);
        }
    }

    public static long? GetLong(this ISession session, string key)
    {
        var data = session.Get(key);
        // Data shorter than 8 bytes cannot be a long written by SetLong, so null is returned
        // instead of letting BitConverter throw.
        if (data == null || data.Length < 8)
            return null;

        return BitConverter.ToInt64(data);
    }

    public static void SetLong(this ISession session, string key, long? value)
    {
        if (!value.HasValue)
        {
            session.Remove(key);
        }
        else
        {
            // Stores 8 bytes in the machine's byte order, and GetLong reads them back the same
            // way.
            session.Set(key, BitConverter.GetBytes(value.Value));
        }
    }
}
