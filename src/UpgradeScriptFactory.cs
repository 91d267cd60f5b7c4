/*
 * Finds upgrade scripts by reflection. Every type in this class's assembly that implements
 * IUpgradeScript is a candidate. It is kept only when its UpgradeScriptAttribute names the given
 * solution and targets a version newer than oldPatchVersion. Kept types are ordered by ascending
 * target version and created with their parameterless constructors. All of it is deferred LINQ, so
 * nothing is scanned or created until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Client;
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace PSPackage
{
    public class UpgradeScriptFactory
    {
        public IEnumerable<IUpgradeScript> GetApplicableUpgradeScripts(string solutionName, Version oldVersion, Version oldPatchVersion)
        {
            var scripts = GetApplicableUpgradeScriptTypes(solutionName, oldVersion, oldPatchVersion).Select(type => Activator.CreateInstance(type) as IUpgradeScript);
            return scripts;
        }

        protected IEnumerable<Type> GetApplicableUpgradeScriptTypes(string solutionName, Version oldVersion, Version oldPatchVersion)
        {
            var scriptTypes = GetAllUpgradeScripts();
            var applicableScripts = scriptTypes.SelectMany(script => script.GetCustomAttributes(typeof(UpgradeScriptAttribute), true), (script, a) => new { script, a })
                .Where(a => ((UpgradeScriptAttribute)a.a).solutionName == solutionName && ((UpgradeScriptAttribute)a.a).targetVersion > oldPatchVersion)
                .OrderBy(a => ((UpgradeScriptAttribute)(a.script.GetCustomAttributes(typeof(UpgradeScriptAttribute), true).Single())).targetVersion).Select(a => a.script);
            return applicableScripts;
        }

        protected IEnumerable<Type> GetAllUpgradeScripts()
        {
            // GetType() uses the runtime type, so a subclass defined in another assembly scans
            // that assembly instead.
            return GetType().Assembly.GetTypes().Where(type => type.GetInterfaces().Contains(typeof(IUpgradeScript)));
        }
    }
}
