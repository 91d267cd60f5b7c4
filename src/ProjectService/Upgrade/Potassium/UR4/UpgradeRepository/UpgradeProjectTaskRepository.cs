using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository
{
    /// <summary>
    /// Project Service Upgrade repository class for ProjectTask entity.
    /// If the repository is needed by other assemblies besides PSP package itself, it should be moved to its new separate class library.
    /// </summary>
    public class UpgradeProjectTaskRepository : ProjectTaskRepository
    {
        /// <summary>
        /// Construct the ProjectTaskRepository observable
        /// </summary>
        /// <param name="service"></param>
        public UpgradeProjectTaskRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Sums the planned cost of each task per project, for the tasks that are returned with
        /// cost for the given projects.
        /// </summary>
        public Dictionary<Guid, Money> GetProjectIdEstimatedLaborCostMap(Guid[] projectIds)
        {
            var allProjectTasksForProjectIds = RetrieveProjectTasksWithCostForProjectIds(projectIds);
            return UpgradeRepositoryHelper.GetProjectIdCostMap<crm.ProjectTask>(allProjectTasksForProjectIds, getProjectId, getProjectTaskPlannedCost);
        }

        private Guid getProjectId(crm.ProjectTask projectTask)
        {
            // A task without a project reference would throw here.
            return projectTask.msdyn_project.Id;
        }

        private Money getProjectTaskPlannedCost(crm.ProjectTask projectTask)
        {
            return projectTask.msdyn_plannedCost;
        }
    }
}
