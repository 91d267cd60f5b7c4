/*
 * Upgrade step for the ProjectService solution that numbers opportunity lines. RunUpgrade first
 * turns off every plugin on opportunityproduct and then runs UpgradeForOpportunityLines, so the
 * line updates are made with those plugins off.
 */
using System.Diagnostics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using crm = Microsoft.Dynamics.ProjectService.Common.DataContracts;
using ProjectServiceRepository = Microsoft.Dynamics.ProjectService.Common.Repository;

namespace PSPackage.Upgrade
{
    [UpgradeScript("ProjectService", "1.2.0.69")]
    public class UpgradeForOpportunityLinesRunner : IUpgradeScript
    {
        void IUpgradeScript.RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility)
        {
            // The plugins must be disabled before the upgrade runs; moving this call later would
            // let the updates go through opportunityproduct plugins.
            DisablePlugins(upgradeUtility, logger);

            // CrmServiceClient is passed where an IOrganizationService is expected.
            var upgrade = new UpgradeForOpportunityLines(service, logger);
            upgrade.Upgrade();
        }

        private void DisablePlugins(UpgradeUtility upgradeUtility, TraceLogger logger)
        {
            logger.Log("Disabling plugins", TraceEventType.Information);
            upgradeUtility.DisableAllEntityPlugins("opportunityproduct");
            logger.Log("Done disabling plugins", TraceEventType.Information);
        }
    }
}
