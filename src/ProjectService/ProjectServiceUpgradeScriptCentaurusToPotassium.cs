using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System.Diagnostics;
using PSPackage.Upgrade;

namespace PSPackage.ProjectService
{
    /// <summary>
    /// Upgrade script from Centaurus to Potassium
    /// </summary>
    [UpgradeScript("ProjectService", "2.0.0.273")]
    internal class ProjectServiceUpgradeScriptCentaurusToPotassium : IUpgradeScript
    {
        /// <summary>
        /// Runs version specific upgrade code neede
        /// </summary>
        /// <param name="service">CrmServiceClient for organization service</param>
        /// <param name="logger">TraceLogger</param>
        /// <param name="upgradeUtility">UpgradeUtility</param>
        void IUpgradeScript.RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility)
        {
            var upgradeResourceAssignment = new UpgradeResourceAssignment(service, logger);
            upgradeResourceAssignment.UpgradeAssignmentDetails();

            var upgradeMaintainBookingExtenstion = new UpgradeMaintainBookingExtension(service, logger);
            upgradeMaintainBookingExtenstion.RunUpgrade();

            // This call comes before the two Potassium RTM steps, so the project task and estimate
            // line records they process are handled after DisableAllEntityPlugins has been called
            // for both entities. Moving it later would let those steps run before that call.
            DisablePluginsForEstimatesUpgrade(upgradeUtility, logger);

            var upgradeEstimateLine = new Upgrade.Potassium.RTM.UpgradeTaskWithEstimateContours(service, logger);
            upgradeEstimateLine.Upgrade();

            var upgradeResourceRequirementDetail = new Upgrade.Potassium.RTM.UpgradeResourceRequirementDetail(service, logger);
            upgradeResourceRequirementDetail.Upgrade();
        }

        private void DisablePluginsForEstimatesUpgrade(UpgradeUtility upgradeUtility, TraceLogger logger)
        {
            logger.Log("Disabling plugins", TraceEventType.Information);
            upgradeUtility.DisableAllEntityPlugins(crm.ProjectTask.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.EstimateLine.EntityLogicalName);
            logger.Log("Done disabling plugins", TraceEventType.Information);
        }
    }
}
