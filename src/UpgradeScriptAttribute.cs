using Microsoft.Xrm.Sdk;
using System;
using Microsoft.Xrm.Tooling.Connector;

namespace PSPackage
{
    /// <summary>
    /// Upgrade Scripts to be executed on CRM.
    /// Set the Solution Name in Applicable for Solution, on which the Upgrade Scripts is meant to run.
    /// Set the Target version of the Solution.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    class UpgradeScriptAttribute : Attribute
    {
        public string solutionName;
        public Version targetVersion;
        public UpgradeScriptAttribute(string applicableForSolution, string targetVersion)
        {
            this.solutionName = applicableForSolution;
            this.targetVersion = new Version(targetVersion);
        }
    }
}
