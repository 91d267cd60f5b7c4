using System;
using Microsoft.Dynamics.ProjectService.Common.Util;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// Builds repositories; each needs a public constructor taking an IOrganizationService.
    /// </summary>
    public static class RepositoryFactory
    {
        /// <summary>
        /// A repository whose UpdateMultiple sends its updates in batches.
        /// </summary>
        public static TRepository GetRepository<TRepository>(IOrganizationService service) where TRepository : class
        {
            return GetRepository<TRepository>(service, true);
        }

        /// <summary>
        /// With batchUpdates the repository works over a BatchOrganizationService, so UpdateMultiple
        /// goes out as ExecuteMultiple batches; without it the repository uses the service as it is,
        /// one request per update (UpgradeGenericResourceBookings batches its own updates).
        /// </summary>
        public static TRepository GetRepository<TRepository>(IOrganizationService service, bool batchUpdates) where TRepository : class
        {
            var repositoryService = batchUpdates ? new BatchOrganizationService(service) : service;
            return (TRepository)Activator.CreateInstance(typeof(TRepository), repositoryService);
        }
    }
}
