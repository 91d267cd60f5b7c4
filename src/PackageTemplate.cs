/*
 * Acts as the package deployer's import extension for the Project Service and scheduling
 * solutions. InitializeCustomExtension reads the installed solution and patch versions and builds
 * the UpgradeUtility that later methods use, so it has to run before them. For each upgraded
 * solution, RunSolutionUpgradeMigrationStep asks UpgradeScriptFactory for scripts that target
 * versions newer than the installed patch and runs them in order. It re-enables entity plugins
 * afterwards or on failure. After the primary import, plugins are enabled again, a default project
 * parameter record is ensured, and the trial solution is removed when the anchor solution is also
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Uii.Common.Entities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace PSPackage
{
    /// <summary>
    /// Import Extension for transforming package data and providing custom import logic.
    /// </summary>
    [Export(typeof(IImportExtensions))]
    public class PackageTemplate : ImportExtension
    {
        /// <summary>
        /// Created in InitializeCustomExtension and null until then.
        /// </summary>
        private UpgradeUtility upgradeUtility;
        /// <summary>
        /// Filled by the set...Versions methods. A patch version falls back to its base version
        /// when no patch solution is found, and both stay null when the solution itself is absent.
        /// </summary>
        private Version psVersion, psPatchVersion, ursVersion, ursPatchVersion;

        /// <summary>
        /// Wraps each name in an entity element, e.g. ("a", "b") gives
        /// &lt;importexportxml&gt;&lt;entities&gt;&lt;entity&gt;a&lt;/entity&gt;&lt;entity&gt;b&lt;/entity&gt;&lt;/entities&gt;&lt;/importexportxml&gt;.
        /// With no names the result has an empty entities element, and names are inserted as they
        /// are.
        /// </summary>
        private string GetParameterXmlForEntities(params string[] entityNames)
        {
            var returnVal = "<importexportxml><entities>";
            foreach (string entityName in entityNames)
            {
                returnVal += $"<entity>{entityName}</entity>";
            }
            returnVal += "</entities></importexportxml>";
            return returnVal;
        }

        /// <summary>
        /// Publishes the customizations of only the named entities through a PublishXmlRequest
        /// built from that parameter XML.
        /// </summary>
        private PublishXmlResponse PublishCustomizationForEntities(params string[] entityNames)
        {
            var xml = GetParameterXmlForEntities(entityNames);
            var request = new PublishXmlRequest
            {
                ParameterXml = xml
            };
            var response = (PublishXmlResponse)CrmSvc.Execute(request);
            return response;
        }

        public override void InitializeCustomExtension()
        {
            setProjectServiceVersions();
            setURSVersions();
            upgradeUtility = new UpgradeUtility(CrmSvc);
        }

        /// <summary>
        /// This method will be called before any import stage is started
        /// </summary>
        /// <returns> Boolean indicating if the import should continue</returns>
        public override bool BeforeImportStage()
        {
            return true;
        }

        public override ApplicationRecord BeforeApplicationRecordImport(ApplicationRecord app)
        {
            return app;
        }

        /// <summary>
        /// Runs once per upgraded solution. Only ProjectService and MicrosoftDynamicsScheduling get
        /// scripts; any other name just logs and reports its progress item as Complete.
        /// </summary>
        public override void RunSolutionUpgradeMigrationStep(string solutionName, string oldVersionString, string newVersionString, Guid oldSolutionId, Guid newSolutionId)
        {
            PackageLog.Log(string.Format("Data Migration Step for {0} from version {1} to {2} starting.", solutionName, oldVersionString, newVersionString), TraceEventType.Information);

            // Version parsing throws on a malformed string, before any progress item is created or
            // the try block is entered.
            var oldVersion = new Version(oldVersionString);
            var newVersion = new Version(newVersionString);

            var progressItem = $"Data upgrade for {solutionName}.";
            CreateProgressItem(progressItem);
            RaiseUpdateEvent(progressItem, ProgressPanelItemStatus.Working);

            var upgradeScriptFactory = new UpgradeScriptFactory();
            IEnumerable<IUpgradeScript> upgradeScripts = null;

            try
            {
                switch (solutionName)
                {
                    case "ProjectService":
                        upgradeScripts = upgradeScriptFactory.GetApplicableUpgradeScripts(solutionName, oldVersion, psPatchVersion);
                        break;

                    case "MicrosoftDynamicsScheduling":
                        // Customizations for these scheduling entities are published before the
                        // scheduling scripts are chosen and run.
                        PackageLog.Log($"Publishing customizations for URS entities");
                        PublishCustomizationForEntities(
                            "msdyn_organizationalunit",
                            "msdyn_workhourtemplate",
                            "msdyn_resourcerequirementdetail",
                            "msdyn_resourcerequirement",
                            "msdyn_bookingalert",
                            "msdyn_bookingalertstatus",
                            "msdyn_bookingchange",
                            "msdyn_bookingrule",
                            "msdyn_priority",
                            "msdyn_resourceterritory",
                            "msdyn_scheduleboardsetting",
                            "msdyn_systemuserschedulersetting",
                            "msdyn_timegroup",
                            "msdyn_timegroupdetail");
                        upgradeScripts = upgradeScriptFactory.GetApplicableUpgradeScripts(solutionName, oldVersion, ursPatchVersion);
                        break;
                }

                if (upgradeScripts != null)
                {
                    // The factory returns a deferred query, so script types are discovered and
                    // instantiated here inside the try, one at a time, in ascending target-version
                    // order.
                    foreach (var upgradeScript in upgradeScripts)
                    {
                        PackageLog.Log($"Running upgrade script: {upgradeScript.GetType().Name}", TraceEventType.Information);
                        upgradeScript.RunUpgrade(CrmSvc, PackageLog, upgradeUtility);
                    }

                    // Reached for both named solutions even when the script list is empty, so
                    // their plugins are re-enabled after a successful run.
                    upgradeUtility.EnableAllEntityPlugins();
                }
            }
            catch (Exception ex)
            {
                // Logs the error, marks the item Failed and re-enables plugins before rethrowing
                // with throw, so the original stack trace reaches the caller.
                PackageLog.Log(ex);
                RaiseUpdateEvent(progressItem, ProgressPanelItemStatus.Failed);
                upgradeUtility.EnableAllEntityPlugins();
                throw;
            }

            RaiseUpdateEvent(progressItem, ProgressPanelItemStatus.Complete);
            PackageLog.Log(string.Format("Data Migration Step for {0} from version {1} to {2} finished.", solutionName, oldVersionString, newVersionString), TraceEventType.Information);
        }

        /// <summary>
        /// This method will be called after import process is completed
        /// </summary>
        /// <returns> Boolean indicating if the import finished successfully</returns>
        public override bool AfterPrimaryImport()
        {
            // Plugins are enabled again here whichever upgrade steps ran before, and only then is
            // the default record created.
            upgradeUtility.EnableAllEntityPlugins();
            CreateDefaultRecord();
            RemoveTrialSolution();
            return true;
        }

        private void setProjectServiceVersions()
        {
            psVersion = GetSolutionVersion("ProjectService");
            psPatchVersion = GetSolutionVersion("ProjectService_Patch", ConditionOperator.BeginsWith);
            if (psPatchVersion == null)
            {
                psPatchVersion = psVersion;
            }
        }

        private void setURSVersions()
        {
            ursVersion = GetSolutionVersion("MicrosoftDynamicsScheduling");
            ursPatchVersion = GetSolutionVersion("MicrosoftDynamicsScheduling_Patch", ConditionOperator.BeginsWith);
            if (ursPatchVersion == null)
            {
                ursPatchVersion = ursVersion;
            }
        }

        private Version GetSolutionVersion(String uniqueName, ConditionOperator uniqueNameConditionOperator = ConditionOperator.Equal)
        {
            Version returnValue = null;
            var query = new QueryExpression
            {
                EntityName = "solution",
                ColumnSet = new ColumnSet("version"),
                Criteria = new FilterExpression()
            };
            query.Criteria.AddCondition("uniquename", uniqueNameConditionOperator, uniqueName);
            var solutions = CrmSvc.RetrieveMultiple(query);
            foreach (var solution in solutions.Entities)
            {
                var fetchedVersion = solution.GetAttributeValue<string>("version");
                // Throws if a stored version string is null or not in dotted numeric form.
                var version = new Version(fetchedVersion);
                if (returnValue == null || (version > returnValue))
                {
                    returnValue = version;
                }
            }
            return returnValue;
        }

        private void CreateDefaultRecord()
        {
            // ColumnSet(false) retrieves no attributes, because only whether any record exists is
            // needed.
            var queryProjectParameter = new QueryExpression("msdyn_projectparameter")
            {
                ColumnSet = new ColumnSet(false)
            };
            var projectParameterRecords = CrmSvc.RetrieveMultiple(queryProjectParameter);
            // Creates the record only when none exist, so repeated imports add no second default
            // record.
            if (projectParameterRecords.Entities.Count == 0)
            {
                PackageLog.Log("Creating default project parameters.");
                var fields = new Dictionary<string, CrmDataTypeWrapper>();
                fields.Add("msdyn_description", new CrmDataTypeWrapper("Parameter", CrmFieldType.String));
                CrmSvc.CreateNewRecord("msdyn_projectparameter", fields);
            }
        }

        /// <summary>
        /// Deletes the trial solution only when the anchor solution is also present. If only the
        /// trial exists it is kept, and without a trial nothing happens.
        /// </summary>
        private void RemoveTrialSolution()
        {
            var trialName = "ProjectService_Trial";
            var anchorName = "ProjectService_Anchor";
            PackageLog.Log($"Searching for {trialName} solution...");
            var trialAndAnchorSolution = from e in (new OrganizationServiceContext(CrmSvc)).CreateQuery("solution")
                                         where e["uniquename"].Equals(trialName) || e["uniquename"].Equals(anchorName)
                                         select new { SolutionId = (Guid)e["solutionid"], Name = (string)e["uniquename"] };
            // Keyed by unique name; ToDictionary throws if the same name comes back twice.
            var trialAndAnchorDictionary = trialAndAnchorSolution.ToDictionary(x => x.Name, x => x.SolutionId);
            if (trialAndAnchorDictionary.ContainsKey(trialName))
            {
                PackageLog.Log($"Found {trialName}");
                if (trialAndAnchorDictionary.ContainsKey(anchorName))
                {
                    PackageLog.Log("Paid installation. Deleting Trial Solution...");
                    CrmSvc.Delete("solution", trialAndAnchorDictionary[trialName]);
                }
                else
                {
                    PackageLog.Log("Trial installation. Not deleting trial solution");
                }
            }
        }

        /// <summary>
        /// The plural flag is ignored, so the same display name is returned either way.
        /// </summary>
        public override string GetNameOfImport(bool plural)
        {
            return "Project Service";
        }

        public override string GetImportPackageDataFolderName
        {
            get
            {
                return "ProjectService";
            }
        }

        public override string GetImportPackageDescriptionText
        {
            get
            {
                return "Package Description";
            }
        }

        public override string GetLongNameOfImport
        {
            get
            {
                return "Package Long Name";
            }
        }
    }

    public class KnownVersions
    {
        public const string PSNaosRTM = "1.0.0.0";
        public const string PSCentaurusRTM = "1.1.0.62";
        public const string PSCentaurusFebUpdate = "1.2.0.69";
        public const string PSPotassiumRTM = "2.0.0.273";
        public const string PSPotassiumUR3 = "2.3.0.33";
        public const string PSPotassiumUR4 = "2.4.0.0";

        public const string URSCentaurusRTM = "1.0.2.152";
        public const string URSCentaurusJanPatch = "1.0.4.40";
        public const string URSCentaurusFebUpdate = "1.1.0.60";
        public const string URSCentaurusFebUpdatePatch1 = "1.1.1.19";
        public const string URSPotassiumRTM = "2.0.0.260";
        public const string URSPotassiumUR2 = "2.2.0.49";
        public const string URSPotassiumUR3 = "2.3.0.28";
        public const string URSPotassiumUR4 = "2.4.0.0";
    }
}
