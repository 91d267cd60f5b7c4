/*
 * Runs the maintain-booking upgrade through the setup steps inherited from SetupData, which is
 * built on the same service client this class keeps. The run is bracketed by start and finish log
 * lines written through the supplied trace logger.
 */
namespace PSPackage.Upgrade
{
    using Microsoft.Dynamics.ProjectService.Common.Repository;
    using Microsoft.Dynamics.ProjectService.Plugins;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using crm;
    using System.Diagnostics;
    using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
    using Microsoft.Xrm.Tooling.Connector;

    /// <summary>
    /// Upgrade MaintainBooking Extension
    /// </summary>
    public class UpgradeMaintainBookingExtension : SetupData
    {
        private CrmServiceClient orgService;
        private TraceLogger logger;

        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeMaintainBookingExtension(CrmServiceClient svcClient, TraceLogger traceLogger) : base(svcClient)
        {
            orgService = svcClient;
            logger = traceLogger;
        }

        /// <summary>
        /// Run the upgrade
        /// </summary>
        public void RunUpgrade()
        {
            logger.Log("Starting to upgrade maintain booking client extension", TraceEventType.Information);
            // Both steps come from the base class and run in this fixed order, schedule board
            // setting first. An exception from either one ends the run before the closing log line
            // is written.
            FindOrCreateSchduleBoardSettingForMaintainBooking();
            FindOrCreateMaintainBookingsClientExtension();
            logger.Log("Finished upgrading maintain booking client extension", TraceEventType.Information);
        }

    }
}
