/*
 * Registers the version check with a health checks builder, passing the caller's name, failure
 * status, tags and timeout into one registration. The factory ignores its service provider
 * argument and builds a new check on each call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.Collections.Generic;

namespace GalneZo.AspNet.HealthChecks.Version {

    public static class VersionHealthCheckBuilderExtension {

        /// <summary>
        /// Used only when the caller passes a null name; an empty string is kept as given.
        /// </summary>
        private const string NAME = "Version";

        /// <summary>
        /// Extension method for adding the VersionHealthCheck to the IHealthCheckBuilder
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="name"></param>
        /// <param name="tags"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static IHealthChecksBuilder AddVersion(
            this IHealthChecksBuilder builder,
            string? name = default,
            HealthStatus? failureStatus = default,
            IEnumerable<string>? tags = default,
            TimeSpan? timeout = default) {

            // A null failureStatus makes the registration default to Unhealthy, which is the
            // status the check reports when reading the version throws.
            return builder.Add(new HealthCheckRegistration(
                name: name ?? NAME,
                factory: _ => new VersionHealthCheck(),
                failureStatus: failureStatus,
                tags: tags,
                timeout: timeout));
        }
    }
}
