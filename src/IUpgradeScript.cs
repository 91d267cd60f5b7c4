/*
 * Defines the contract an upgrade step implements, given a connected service, logger and upgrade
 * helper.
 */
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage
{
    public interface IUpgradeScript
    {
        void RunUpgrade(CrmServiceClient service, TraceLogger logger, UpgradeUtility upgradeUtility);
    }
}
