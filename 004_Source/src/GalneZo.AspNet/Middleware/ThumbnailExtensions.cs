/*
 * Adds an extension so startup code can register ThumbnailMiddleware with a single UseThumbnail
 * call.
 */
using Microsoft.AspNetCore.Builder;

namespace GalneZo.AspNet.Middleware;

public static class ThumbnailExtensions
{
    public static IApplicationBuilder UseThumbnail(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ThumbnailMiddleware>();
    }
}
