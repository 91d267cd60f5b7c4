using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using PSPackage.Upgrade;
using System.Linq;

namespace PSPackage.ProjectService
{
    /// <summary>
    /// Contains the version specific steps to be done while upgrading from 
    /// Naos GA to Centaurus.
    /// Upgrade the Project Approval process; upgrade the Tracking type values in Resource requirements and upgrade the Role Specified values in Resource requirements
    /// </summary>
    [UpgradeScript("ProjectService", "1.1.0.62")]
    internal class ProjectServiceUpgradeScriptNaosToCentaurus : IUpgradeScript
    {
        /// <summary>
        /// Runs version specific upgrade code neede
        /// </summary>
        /// <param name="service">CrmServiceClient for organization service</param>
        /// <param name="logger">TraceLogger</param>
        /// <param name="upgradeUtility">UpgradeUtility</param>
        void IUpgradeScript.RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility)
        {
            // Approval is upgraded first, then tracking type, then role specified values.
            var projectApprovalUpgrade = new ProjectApproval();
            projectApprovalUpgrade.Upgrade(service);

            var upgradeResourceRequirementForTracking = new UpgradeResourceRequirement(service, logger);
            upgradeResourceRequirementForTracking.Upgrade(upgradeUtility);

            var upgradeResRequirement = new UpgradeForMultipleRoles(service, logger);
            // This upgrade receives null where the tracking upgrade receives the utility, so it
            // must not rely on one.
            upgradeResRequirement.Upgrade(null);
        }
    }
}
