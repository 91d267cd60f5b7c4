/*
 * An upgrade step tied to MicrosoftDynamicsScheduling at target version 2.3.0.28. It disables the
 * plugin steps on msdyn_resourcerequirement, then sends one msdyn_FpsAction request and logs its
 * response.
 */
namespace PSPackage.Upgrade
{
    using Microsoft.Xrm.Sdk;
    using System;
    using Microsoft.Xrm.Tooling.Connector;
    using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

    [UpgradeScript("MicrosoftDynamicsScheduling", "2.3.0.28")]
    class UpgradeUnifiedResourceScheduling_PotassiumUr3 : IUpgradeScript
    {
        void IUpgradeScript.RunUpgrade(CrmServiceClient organizationService, TraceLogger upgradeLogger, UpgradeUtility upgradeUtility)
        {
            // The disabled step ids are recorded in the shared UpgradeUtility. They stay disabled
            // after this method returns unless a later EnableAllEntityPlugins call on that same
            // instance replays them. An entity whose type code cannot be resolved throws here,
            // before the action is sent.
            upgradeUtility.DisableAllEntityPlugins("msdyn_resourcerequirement");
            var regenerateMSDyn_Work_Bookable_ResourceFPSInfo = new OrganizationRequest("msdyn_FpsAction");
            regenerateMSDyn_Work_Bookable_ResourceFPSInfo.Parameters.Add("Type", 513);
            var regenerateMSDyn_Work_Bookable_ResourceFPSInfoResponse = organizationService.Execute(regenerateMSDyn_Work_Bookable_ResourceFPSInfo);
            upgradeLogger.LogOutputParameter(regenerateMSDyn_Work_Bookable_ResourceFPSInfoResponse);
        }
    }
}
