using Microsoft.Extensions.Diagnostics.HealthChecks;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks.Version {

    /// <summary>
    /// Benign health check that simply returns the executing assembly version
    /// </summary>
    public class VersionHealthCheck : IHealthCheck {

        public VersionHealthCheck() { }

        /// <summary>
        /// A benign health check to return the executing assembly version
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<HealthCheckResult> CheckHealthAsync(
            HealthCheckContext context,
            CancellationToken cancellationToken = default) {
            try {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                var version = assemblyName.Version;

                if (version == null) {
                    throw new NullReferenceException("Executing assembly version was null!");
                }

                return Task.FromResult(
                    new HealthCheckResult(
                        status: HealthStatus.Healthy,
                        description: version.ToString()));
            } catch (Exception ex) {
                return Task.FromResult(
                    new HealthCheckResult(
                        status: context.Registration.FailureStatus,
                        description: ex.Message,
                        exception: ex,
                        data: null));
            }
        }
    } // end class
}
