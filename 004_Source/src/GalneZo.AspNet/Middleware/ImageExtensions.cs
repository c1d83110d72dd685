/*
 * Adds an extension so startup code can register ImageMiddleware with a single UseImage call.
 */
using Microsoft.AspNetCore.Builder;

namespace GalneZo.AspNet.Middleware;

public static class ImageExtensions
{
    public static IApplicationBuilder UseImage(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ImageMiddleware>();
    }
}
