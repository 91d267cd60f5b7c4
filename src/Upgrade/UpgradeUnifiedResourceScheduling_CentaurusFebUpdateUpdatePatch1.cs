/*
 * Upgrade step for the MicrosoftDynamicsScheduling solution. It disables plugins on
 * bookableresource and then sends two msdyn_FpsAction requests in sequence, each with its own Type
 * value. Each response is logged through LogOutputParameter.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
    /// <summary>
    /// Upgrade script for the Centaurus Feb Update patch 1 release of solution "MicrosoftDynamicsScheduling".
    /// </summary>
    [UpgradeScript("MicrosoftDynamicsScheduling", "1.1.1.19")]
    class UpgradeUnifiedResourceScheduling_CentaurusFebUpdateUpdatePatch1 : IUpgradeScript
    {
        /// <summary>
        /// Call this to run the upgrade code.
        /// </summary>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
        {
            upgradeLogger.Log("Update Resource Location on Bookable Resource");
            // The plugins are disabled before both requests, so both run with bookableresource
            // plugins off.
            upgradeUtility.DisableAllEntityPlugins("bookableresource");

            var req = new OrganizationRequest("msdyn_FpsAction");
            req.Parameters.Add("Type", 505);

            // Execute runs synchronously, so the second request starts only after this one
            // returns.
            var response = organizationService.Execute(req);
            upgradeLogger.LogOutputParameter(response);
            upgradeLogger.Log("Update Schedule Board Settings record");

            var req1 = new OrganizationRequest("msdyn_FpsAction");
            // The Type value alone decides which operation the action runs, and it differs from
            // the first request.
            req1.Parameters.Add("Type", 506);

            response = organizationService.Execute(req1);
            upgradeLogger.LogOutputParameter(response);
        }
    }
}
