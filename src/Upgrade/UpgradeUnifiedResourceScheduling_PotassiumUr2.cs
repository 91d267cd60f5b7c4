/*
 * An upgrade step that the attribute ties to the MicrosoftDynamicsScheduling solution at target
 * version 2.2.0.49. It sends two msdyn_FpsAction requests in sequence, which differ only in their
 * Type parameter, and logs the output parameters of each response.
 */
namespace PSPackage.Upgrade
{
    using Microsoft.Xrm.Sdk;
    using System;
    using Microsoft.Xrm.Tooling.Connector;
    using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

    /// <summary>
    /// The version string is parsed into a Version by UpgradeScriptAttribute.
    /// </summary>
    [UpgradeScript("MicrosoftDynamicsScheduling", "2.2.0.49")]
    class UpgradeUnifiedResourceScheduling_PotassiumUr2 : IUpgradeScript
    {
        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// IUpgradeScript reference.
        /// </summary>
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
        {
            var regenerateMSDyn_Work_Bookable_ResourceFPSInfo = new OrganizationRequest("msdyn_FpsAction");
            regenerateMSDyn_Work_Bookable_ResourceFPSInfo.Parameters.Add("Type", 510);
            // Execute is synchronous. If the first request throws, the second request is never
            // sent.
            var regenerateMSDyn_Work_Bookable_ResourceFPSInfoResponse = organizationService.Execute(regenerateMSDyn_Work_Bookable_ResourceFPSInfo);
            upgradeLogger.LogOutputParameter(regenerateMSDyn_Work_Bookable_ResourceFPSInfoResponse);

            var regenerateMSDyn_Work_Bookable_ResourceFPSInfoForCapabilities = new OrganizationRequest("msdyn_FpsAction");
            regenerateMSDyn_Work_Bookable_ResourceFPSInfoForCapabilities.Parameters.Add("Type", 511);
            var regenerateMSDyn_Work_Bookable_ResourceFPSInfoForCapabilitiesResponse = organizationService.Execute(regenerateMSDyn_Work_Bookable_ResourceFPSInfoForCapabilities);
            upgradeLogger.LogOutputParameter(regenerateMSDyn_Work_Bookable_ResourceFPSInfoForCapabilitiesResponse);
        }
    }
}
