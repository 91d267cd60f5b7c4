/*
 * Upgrade step for the MicrosoftDynamicsScheduling solution. It runs the msdyn_FpsAction custom
 * action twice, each time with a different Type value, and logs each response's output parameters.
 * Plugins on msdyn_resourcerequirement are disabled between the two calls, so only the second call
 * runs with them off.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
	/// <summary>
	/// Upgrade script for the Centaurus Feb Update release of solution "MicrosoftDynamicsScheduling".
	/// </summary>
	[UpgradeScript("MicrosoftDynamicsScheduling", "1.1.0.60")]
	class UpgradeUnifiedResourceScheduling_CentaurusFebUpdate : IUpgradeScript
	{
        /// <summary>
        /// Call this to run the upgrade code.
        /// </summary>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
		{
            upgradeLogger.Log("Update URS Schedule Board Settings Records");
            var req = new OrganizationRequest("msdyn_FpsAction");
            // Type chooses which operation the action performs; the log message just before it
            // names the step.
            req.Parameters.Add("Type", 504);

            var response = organizationService.Execute(req);
            upgradeLogger.LogOutputParameter(response);

            upgradeLogger.Log("Update URS Resource Requirement Records");

            // This is placed after the first request and before the second, so only the resource
            // requirement step runs with these plugins disabled.
            upgradeUtility.DisableAllEntityPlugins("msdyn_resourcerequirement");
            var req1 = new OrganizationRequest("msdyn_FpsAction");
            req1.Parameters.Add("Type", 503);

            response = organizationService.Execute(req1);
            upgradeLogger.LogOutputParameter(response);
        }
	}
}
