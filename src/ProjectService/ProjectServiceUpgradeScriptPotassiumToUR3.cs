using Microsoft.Dynamics.ProjectService.Common.Extensions;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using PSPackage.ProjectService.Upgrade.Potassium.UR3;
using Task = crm.Task;

namespace PSPackage.ProjectService
{
    /// <summary>
    /// Upgrade script that disables booking plugins and
    /// - Deactivate generic resource bookingheaders and booking details
    /// </summary>
    [UpgradeScript("ProjectService", "2.3.0.33")]
    internal class ProjectServiceUpgradeScriptPotassiumToUR3 : IUpgradeScript
    {
        /// <summary>
        /// Runs version specific upgrade code neede
        /// </summary>
        /// <param name="service">CrmServiceClient for organization service</param>
        /// <param name="logger">TraceLogger</param>
        /// <param name="upgradeUtility">UpgradeUtility</param>
        void IUpgradeScript.RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility)
        {
            // Plugins on both booking entities are disabled before the state changes below, so the
            // bulk deactivation runs without their business logic on each update.
            upgradeUtility.DisableAllEntityPlugins(crm.BookableResourceBookingHeader.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.BookableResourceBooking.EntityLogicalName);
            // This runs after the plugins are disabled; the reverse order would let each booking
            // update fire those plugins.
            var upgradeGenericResourceBookings = new UpgradeGenericResourceBookings(service, logger);
            upgradeGenericResourceBookings.Upgrade();
        }
    }
}
