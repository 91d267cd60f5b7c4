using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using Task = crm.Task; // Help expediate early binding resolution to Task

namespace PSPackage.ProjectService.Upgrade.Potassium.UR4.UpgradeRepository
{
    /// <summary>
    /// Project Service Upgrade repository class for EstimateLine entity.
    /// If the repository is needed by other assemblies besides PSP package itself, it should be moved to its new separate class library.
    /// </summary>
    public class UpgradeEstimateLineRepository : EstimateLineRepository
    {
        /// <summary>
        /// Construct the EstimateLineRepository observable
        /// </summary>
        /// <param name="service"></param>
        public UpgradeEstimateLineRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Retrieves task EstimateLine records joined with task for the purpose of core contour upgrade
        /// </summary>
        /// <returns>Collection of task EstimateLine records</returns>
        public IEnumerable<crm.EstimateLine> GetAllTaskEstimateLinesForUpgrade()
        {
            // All columns are returned, together with an inner join to the task, so lines without
            // a task are excluded.
            var queryExpr = new QueryExpression(crm.EstimateLine.EntityLogicalName);
            queryExpr.ColumnSet = new ColumnSet(true);

            //Filter to only include task EstimateLines, including Unbilled Sales contributions
            var transTypeList = new List<TransactionTypeDescriptor> {
                TransactionTypeDescriptor.Time,
                TransactionTypeDescriptor.UnbilledSalesTime
            };
            // Unbilled sales time lines are included alongside time lines.
            var transTypeFilter = TransactionTypeDescriptor.GetFilterExpressionForInclusionOfTransactionTypes(transTypeList);
            queryExpr.Criteria.AddFilter(transTypeFilter);

            var taskEntityLink = queryExpr.AddLink(crm.ProjectTask.EntityLogicalName, "msdyn_task", "msdyn_projecttaskid", JoinOperator.Inner);
            taskEntityLink.EntityAlias = crm.ProjectTask.EntityLogicalName;
            // The joined task contributes no columns; it serves only to require that a task
            // exists.
            taskEntityLink.Columns = new ColumnSet(false);

            //Filter our Consumption EstimateLines
            queryExpr.Criteria.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, (int)crm.EstimateLineState.Active));

            return RetrievePagedEntities(queryExpr);
        }

        /// <summary>
        /// Sums the Amount of each expense estimate line per project; each line must have a project
        /// set, or the project lookup throws.
        /// </summary>
        public Dictionary<Guid, Money> GetProjectIdEstimatedExpenseCostMap(Guid[] projectIds)
        {
            var allExpenseEstimateLinesForProjectIds = RetrieveExpenseEstimateLinesForProjectIds(projectIds);
            return UpgradeRepositoryHelper.GetProjectIdCostMap<crm.EstimateLine>(allExpenseEstimateLinesForProjectIds, getProjectId, getEstimateLineAmount);
        }

        private Guid getProjectId(crm.EstimateLine estimateLine)
        {
            // This throws a NullReferenceException when msdyn_Project is null.
            return estimateLine.msdyn_Project.Id;
        }

        private Money getEstimateLineAmount(crm.EstimateLine estimateLine)
        {
            return estimateLine.msdyn_Amount;
        }
    }
}
