/*
 * Upgrade step for the MicrosoftDynamicsScheduling solution. It sends four msdyn_FpsAction
 * requests in a fixed order, and each request differs only in its Type parameter. The output of
 * the last three responses is logged. No plugins are disabled in this script.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
	/// <summary>
	/// Upgrade script for the final Potassium Rtm release of solution "MicrosoftDynamicsScheduling".
	/// </summary>
	[UpgradeScript("MicrosoftDynamicsScheduling", "2.0.0.260")]
	class UpgradeUnifiedResourceScheduling_PotassiumRtm : IUpgradeScript
	{
        /// <summary>
        /// Call this to run the upgrade code.
        /// </summary>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
		{
            upgradeLogger.Log("Initialize URS UFX Default Configurations");

            var req = new OrganizationRequest("msdyn_FpsAction");
            // Type chooses the operation; the log line above names this step.
            req.Parameters.Add("Type", 4);

            // This response is kept in a variable but is not passed to LogOutputParameter.
            var response = organizationService.Execute(req);

            upgradeLogger.Log("Update URS Filter Settings");
            var req2 = new OrganizationRequest("msdyn_FpsAction");
            // Each request is a new OrganizationRequest with a single Type parameter.
            req2.Parameters.Add("Type", 507);

            var response2 = organizationService.Execute(req2);
            upgradeLogger.LogOutputParameter(response2);

            upgradeLogger.Log("Update URS Schedule Board Settings Records");
            var req3 = new OrganizationRequest("msdyn_FpsAction");
            req3.Parameters.Add("Type", 508);

            // Runs only after the filter settings request has returned, because each Execute call
            // completes before the next one starts.
            var response3 = organizationService.Execute(req3);
            upgradeLogger.LogOutputParameter(response3);

            upgradeLogger.Log("Update Requirement To Dates");
            var req4 = new OrganizationRequest("msdyn_FpsAction");
            // This is the last of the four Type values sent in this script.
            req4.Parameters.Add("Type", 509);

            var response4 = organizationService.Execute(req4);
            upgradeLogger.LogOutputParameter(response4);
        }
	}
}
