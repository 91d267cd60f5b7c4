/*
 * Runs the msdyn_FpsAction custom action once, with a Type parameter of 501, when the
 * MicrosoftDynamicsScheduling solution is upgraded at the version in its attribute. It logs a
 * start message and then the action's response output parameters.
 */
using Microsoft.Dynamics.ProjectService.Common.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Task = crm.Task;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
    [UpgradeScript("MicrosoftDynamicsScheduling", "1.0.4.40")]
    internal class UpgradeUnifiedResourceScheduling_CentaurusJanPatch : IUpgradeScript
    {
        /// <summary>
        /// Runs version specific upgrade code neede
        /// </summary>
        /// <param name="organizationService">CrmServiceClient for organization service</param>
        /// <param name="upgradeLogger">TraceLogger</param>
        /// <param name="upgradeUtility">UpgradeUtility</param>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
        {
            upgradeLogger.Log("Update URS Schedule Board Settings Records");
            var request = new OrganizationRequest("msdyn_FpsAction");

            request.Parameters.Add("Type", 501);

            // No output value is inspected; the response is only passed to the logger after
            // Execute returns.
            var response = organizationService.Execute(request);

            upgradeLogger.LogOutputParameter(response);
        }

    }
}
