using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using PSPackage.ProjectService.Upgrade.Potassium.UR4;
using Task = crm.Task;

namespace PSPackage.ProjectService
{
    /// <summary>
    /// Upgrade script that fills the cost fields of existing projects
    /// </summary>
    [UpgradeScript("ProjectService", "2.4.0.0")]
    internal class ProjectServiceUpgradeScriptPotassiumToUR4 : IUpgradeScript
    {
        /// <summary>
        /// Runs version specific upgrade code neede
        /// </summary>
        /// <param name="service">CrmServiceClient for organization service</param>
        /// <param name="logger">TraceLogger</param>
        /// <param name="upgradeUtility">UpgradeUtility</param>
        void IUpgradeScript.RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility)
        {
            // Project plugins are disabled first, so writing the cost totals onto every project
            // does not trigger project plugin logic per record.
            upgradeUtility.DisableAllEntityPlugins(crm.Project.EntityLogicalName);

            // Projects are picked only when all four cost fields are still null, so running this
            // again skips projects already filled.
            var upgradeProjCosts = new UpgradeProjectCosts(service, logger);
            upgradeProjCosts.Upgrade();
        }
    }
}
