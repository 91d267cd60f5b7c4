using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository
{
    /// <summary>
    /// Project Service Upgrade repository class for Project entity.
    /// If the repository is needed by other assemblies besides PSP package itself, it should be moved to its new separate class library.
    /// </summary>
    public class UpgradeProjectRepository : ProjectRepository
    {
        /// <summary>
        /// Construct the ProjectRepository observable
        /// </summary>
        /// <param name="service"></param>
        public UpgradeProjectRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Returns projects that are not inactive and have all four cost fields null; a project
        /// with even one cost already set is skipped.
        /// </summary>
        public IEnumerable<Guid> RetrieveIdsOfProjectsToBeUpgraded()
        {
            var queryExpr = new QueryExpression(crm.Project.EntityLogicalName);
            queryExpr.ColumnSet = new ColumnSet("msdyn_projectid");

            // The conditions are combined with the default AND.
            var plannedLaborCostCondition = new ConditionExpression("msdyn_plannedlaborcost", ConditionOperator.Null);
            var plannedExpenseCostCondition = new ConditionExpression("msdyn_plannedexpensecost", ConditionOperator.Null);
            var actualLaborCostCondition = new ConditionExpression("msdyn_actuallaborcost", ConditionOperator.Null);
            var actualExpenseCostCondition = new ConditionExpression("msdyn_actualexpensecost", ConditionOperator.Null);
            var conditionStateCode = new ConditionExpression("statecode", ConditionOperator.NotEqual, (int)crm.ProjectState.Inactive);

            queryExpr.Criteria.AddCondition(plannedLaborCostCondition);
            queryExpr.Criteria.AddCondition(plannedExpenseCostCondition);
            queryExpr.Criteria.AddCondition(actualLaborCostCondition);
            queryExpr.Criteria.AddCondition(actualExpenseCostCondition);
            queryExpr.Criteria.AddCondition(conditionStateCode);

            var results = RetrievePagedEntities(queryExpr);

            // The sequence is lazy, so the query runs when the caller enumerates it.
            return results.Select(x => x.Id);
        }
    }
}
