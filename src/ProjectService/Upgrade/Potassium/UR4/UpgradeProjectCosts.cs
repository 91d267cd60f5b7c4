/*
 * Fills the planned and actual labor and expense cost fields, plus their totals, on the projects
 * selected for upgrade. The project ids are read first. Then four per-project cost maps are built
 * for all those ids at once: planned labor from project tasks, planned expense from expense
 * estimate lines, and actual labor and expense from time and expense actuals. Each project is then
 * rebuilt as a new record carrying only its id and cost fields, and queued on a batching service
 * that is flushed once at the end. Logging goes through a helper that ignores a null logger.
 */
using Microsoft.Dynamics.ProjectService.Common;
using Microsoft.Dynamics.ProjectService.Common.Extensions;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Dynamics.ProjectService.Common.Util;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Task = crm.Task;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4
{
    /// <summary>
    /// Upgrades the planned and actual cost fields for existing projects.
    /// </summary>
    public class UpgradeProjectCosts
    {
        private IOrganizationService service;
        private TraceLogger logger;

        /// <summary>
        /// Construct UpgradeProjectCosts observable
        /// </summary>
        /// <param name="service"></param>
        /// <param name="logger"></param>
        public UpgradeProjectCosts(IOrganizationService service, TraceLogger logger)
        {
            this.logger = logger;
            this.service = service;
        }

        /// <summary>
        /// Perform the upgrade operation
        /// </summary>
        public void Upgrade()
        {
            Log("Starting project costs upgrade", TraceEventType.Information);

            var pvsBatchOrganizationService = new PVSBatchOrganizationService(service);
            var upgradeProjRepository = new UpgradeProjectRepository(service);

            // The project repository selects projects whose four cost fields are all null and
            // whose state is not Inactive, so a project that already has any cost value set is not
            // picked up.
            var projectIdsToBeUpgraded = upgradeProjRepository.RetrieveIdsOfProjectsToBeUpgraded().ToArray();

            // With no projects the maps are never built, but the flush and the finish log below
            // still run.
            if (projectIdsToBeUpgraded.Any())
            {
                Log(string.Format("Number of projects to be upgraded: {0}", projectIdsToBeUpgraded.Count()), TraceEventType.Information);

                //planned costs upgrade
                var upgradeProjectTaskRepository = new UpgradeProjectTaskRepository(service);
                var projectIdEstimatedLaborCostMap = upgradeProjectTaskRepository.GetProjectIdEstimatedLaborCostMap(projectIdsToBeUpgraded);
                // Each map holds one entry per project that has at least one matching record, so
                // the logged count is of projects, not of individual records.
                Log(string.Format("Number of associated projecttasks found: {0}", projectIdEstimatedLaborCostMap.Count), TraceEventType.Information);

                var upgradeEstimateLineRepository = new UpgradeEstimateLineRepository(service);
                var projectIdEstimatedExpenseCostMap = upgradeEstimateLineRepository.GetProjectIdEstimatedExpenseCostMap(projectIdsToBeUpgraded);
                Log(string.Format("Number of associated expense estimates found: {0}", projectIdEstimatedExpenseCostMap.Count), TraceEventType.Information);

                //actual costs upgrade
                var upgradeActualRepository = new UpgradeActualRepository(service);
                var projectIdActualLaborCostMap = upgradeActualRepository.GetProjectIdActualLaborCostMap(projectIdsToBeUpgraded);
                Log(string.Format("Number of associated time actuals found: {0}", projectIdActualLaborCostMap.Count), TraceEventType.Information);

                var projectIdActualExpenseCostMap = upgradeActualRepository.GetProjectIdActualExpenseCostMap(projectIdsToBeUpgraded);
                Log(string.Format("Number of associated expense actuals: {0}", projectIdActualExpenseCostMap.Count), TraceEventType.Information);

                foreach (Guid projectIdToBeUpgraded in projectIdsToBeUpgraded)
                {
                    // A project missing from any map still gets that field, set to zero by the
                    // helper below.
                    var project = upgradeProjectCosts(projectIdToBeUpgraded, projectIdEstimatedLaborCostMap, projectIdEstimatedExpenseCostMap, projectIdActualLaborCostMap, projectIdActualExpenseCostMap);

                    // The queued entity is a fresh crm.Project with only the id and cost fields
                    // set, so the update writes no other project attributes.
                    pvsBatchOrganizationService.Update(project);
                }
            }

            pvsBatchOrganizationService.FlushBatch();

            Log("Finished project costs upgrade", TraceEventType.Information);
        }

        /// <summary>
        /// Builds the update record for one project. All four cost fields start at zero, and each
        /// is replaced with the summed value from its map when the project id is present; the
        /// totals are derived last. For example, planned labor of 120 with no expense estimate
        /// lines gives a plannedexpensecost of 0 and a TotalPlannedCost of 120.
        /// </summary>
        private crm.Project upgradeProjectCosts(Guid projectId, Dictionary<Guid, Money> projectEstimatedLaborCostMap,
            Dictionary<Guid, Money> projectEstimatedExpenseCostMap, Dictionary<Guid, Money> projectActualLaborCostMap, Dictionary<Guid, Money> projectActualExpenseCostMap)
        {
            var projectToUpgrade = new crm.Project();
            //Initiate all cost fields to zero and then update values if avaialble in the maps
            projectToUpgrade.msdyn_plannedlaborcost = new Money(decimal.Zero);
            projectToUpgrade.msdyn_plannedexpensecost = new Money(decimal.Zero);
            projectToUpgrade.msdyn_actuallaborcost = new Money(decimal.Zero);
            projectToUpgrade.msdyn_actualexpensecost = new Money(decimal.Zero);

            if (projectEstimatedLaborCostMap.ContainsKey(projectId))
            {
                projectToUpgrade.msdyn_plannedlaborcost = projectEstimatedLaborCostMap[projectId];
            }
            if (projectEstimatedExpenseCostMap.ContainsKey(projectId))
            {
                projectToUpgrade.msdyn_plannedexpensecost = projectEstimatedExpenseCostMap[projectId];
            }
            if (projectActualLaborCostMap.ContainsKey(projectId))
            {
                projectToUpgrade.msdyn_actuallaborcost = projectActualLaborCostMap[projectId];
            }
            if (projectActualExpenseCostMap.ContainsKey(projectId))
            {
                projectToUpgrade.msdyn_actualexpensecost = projectActualExpenseCostMap[projectId];
            }

            projectToUpgrade.Id = projectId;
            // The totals are computed only after all four fields are final, so each total is the
            // sum of the mapped values or of zero.
            projectToUpgrade.msdyn_TotalPlannedCost = projectToUpgrade.msdyn_plannedlaborcost.Add(projectToUpgrade.msdyn_plannedexpensecost);
            projectToUpgrade.msdyn_TotalActualCost = projectToUpgrade.msdyn_actuallaborcost.Add(projectToUpgrade.msdyn_actualexpensecost);

            return projectToUpgrade;
        }

        private void Log(string message, TraceEventType eventType)
        {
            if (logger != null)
            {
                logger.Log(message, eventType);
            }
        }
    }
}
