/*
 * Upgrade step for the MicrosoftDynamicsScheduling solution. It disables plugins on
 * msdyn_configuration and msdyn_scheduleboardsetting, then sends two msdyn_FpsAction requests that
 * differ only in Type. Each response's output parameters are logged.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
	/// <summary>
	/// Upgrade script for the Potassium UR4 release of solution "MicrosoftDynamicsScheduling".
	/// </summary>
	[UpgradeScript("MicrosoftDynamicsScheduling", "2.4.0.0")]
	class UpgradeUnifiedResourceScheduling_PotassiumUR4 : IUpgradeScript
	{
        /// <summary>
        /// Call this to run the upgrade code.
        /// </summary>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
		{
            // Both entities have their plugins disabled before either request, so both steps run
            // with those plugins off.
            upgradeUtility.DisableAllEntityPlugins("msdyn_configuration");
            upgradeUtility.DisableAllEntityPlugins("msdyn_scheduleboardsetting");

            upgradeLogger.Log("Update SA Filter Layout");
            var req = new OrganizationRequest("msdyn_FpsAction");
            // Type chooses the operation; the log line above names this step.
            req.Parameters.Add("Type", 514);

            var response = organizationService.Execute(req);
            upgradeLogger.LogOutputParameter(response);

            upgradeLogger.Log("Update Availability Icons");
            var req3 = new OrganizationRequest("msdyn_FpsAction");
            // The second request in this script; the variable name req3 does not mean there is a
            // request in between.
            req3.Parameters.Add("Type", 515);

            var response3 = organizationService.Execute(req3);
            upgradeLogger.LogOutputParameter(response3);
        }
	}
}
