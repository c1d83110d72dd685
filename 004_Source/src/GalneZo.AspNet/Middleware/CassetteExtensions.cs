/*
 * Adds an extension so startup code can register CassetteMiddleware with a single UseCassette
 * call.
 */
using Microsoft.AspNetCore.Builder;

namespace GalneZo.AspNet.Middleware;

public static class CassetteExtensions
{
    public static IApplicationBuilder UseCassette(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<CassetteMiddleware>();
    }
}
