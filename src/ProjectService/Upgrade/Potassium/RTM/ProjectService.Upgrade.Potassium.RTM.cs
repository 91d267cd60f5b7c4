/*
 * Runs two data upgrades against an organization service, each sending its writes through a
 * PVSBatchOrganizationService and calling FlushBatch once at the end.
 * UpgradeResourceRequirementDetail fills an empty msdyn_to on resource requirement details from
 * msdyn_from, using the time zone of the user who last modified each record.
 * UpgradeTaskWithEstimateContours reads task estimate lines and copies the first time-cost line
 * and the first unbilled-sales-time line of each task onto that task as contours. It then marks
 * those lines inactive. Both classes accept a null logger and then skip logging.
 */
namespace PSPackage.ProjectService.Upgrade.Potassium.RTM
{
    using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using crm;
    using Microsoft.Xrm.Tooling.Connector;
    using System.Diagnostics;
    using Microsoft.Dynamics.ProjectService.Common.Extensions;
    using System;
    using System.Collections.Generic;
    using Microsoft.Dynamics.ProjectService.Common.Repository;

    public class UpgradeResourceRequirementDetail
    {
        private CrmServiceClient crmSvcClient;
        private TraceLogger logger;

        public UpgradeResourceRequirementDetail(CrmServiceClient svcClient, TraceLogger logger)
        {
            this.crmSvcClient = svcClient;
            this.logger = logger;
        }

        /// <summary>
        /// Wraps the client in the batching service and runs the update pass through it, then
        /// flushes so any updates the wrapper still holds are sent before the finished count is
        /// logged.
        /// </summary>
        public void Upgrade()
        {
            if (logger != null)
                logger.Log("Starting to update resource requirement details", TraceEventType.Information);

            var organizationService = new PVSBatchOrganizationService(crmSvcClient);
            var upgraded = RunUpgrade(organizationService);

            organizationService.FlushBatch();

            if (logger != null)
                logger.Log("Finished updating " + upgraded + " resource requirement details", TraceEventType.Information);
        }

        /// <summary>
        /// Retrieves every page of details whose msdyn_to is null and whose msdyn_from is set, and
        /// returns how many updates it issued; an empty result returns 0 with no time zone lookups.
        /// </summary>
        private int RunUpgrade(IOrganizationService organizationService)
        {
            var query = new QueryExpression("msdyn_resourcerequirementdetail")
            {
                ColumnSet = new ColumnSet("msdyn_resourcerequirementdetailid", 
                    "msdyn_to",
                    "msdyn_from",
                    "modifiedby"
                )
            };
            query.Criteria.Conditions.Add(new ConditionExpression("msdyn_to", ConditionOperator.Null));
            query.Criteria.Conditions.Add(new ConditionExpression("msdyn_from", ConditionOperator.NotNull));
            var resourceRequirementDetailRepository = new ResourceRequirementDetailRepository(organizationService);
            var resourceRequirementDetails = resourceRequirementDetailRepository.RetrievePagedEntities(query);
            var upgradedCount = 0;
            if (resourceRequirementDetails.Any())
            {
                // Caches each user's time zone so GetTimeZoneInfoForUser runs once per distinct
                // modifying user rather than once per record; for example, 500 records modified by
                // 2 users need 2 lookups.
                var userTimeZoneInfos = new Dictionary<Guid, TimeZoneInfo>();
                foreach (var resourceRequirementDetail in resourceRequirementDetails)
                {
                    // Repeats the query filter in memory and also requires ModifiedBy, so records
                    // without a modifying user are skipped and not counted.
                    if (resourceRequirementDetail.msdyn_to == null && resourceRequirementDetail.msdyn_from != null && resourceRequirementDetail.ModifiedBy != null)
                    {
                        var modifiedById = resourceRequirementDetail.ModifiedBy.Id;
                        if (!userTimeZoneInfos.ContainsKey(modifiedById))
                        {
                            var userTimeZoneInfo = UserContext.GetTimeZoneInfoForUser(organizationService, modifiedById);
                            userTimeZoneInfos[modifiedById] = userTimeZoneInfo;
                        }
                        var timeZoneInfo = userTimeZoneInfos[modifiedById];
                        // The new end value is the end of the msdyn_from day in that user's local
                        // time, expressed in UTC.
                        var msdyn_to = resourceRequirementDetail.msdyn_from.Value.GetLocalEndOfDayInUTC(timeZoneInfo);
                        // A fresh entity carrying only Id and msdyn_to, so the update writes just
                        // that column and leaves the other fields as stored.
                        var resourceRequirementDetailToBeUpdated = new ResourceRequirementDetail()
                        {
                            Id = resourceRequirementDetail.Id,
                            msdyn_to = msdyn_to
                        };
                        organizationService.Update(resourceRequirementDetailToBeUpdated);
                        upgradedCount++;
                    }
                }
            }
            return upgradedCount;
        }
    }

    public class UpgradeTaskWithEstimateContours
    {
        private TraceLogger logger;
        private IOrganizationService service;

        public UpgradeTaskWithEstimateContours(IOrganizationService service, TraceLogger logger)
        {
            this.logger = logger;
            this.service = service;
        }

        public void Upgrade()
        {
            Log("Starting to upgrade tasks", TraceEventType.Information);
            Log("Fetching all estimate lines for upgrade", TraceEventType.Information);

            var estimateLineRepo = new ProjectService.Upgrade.Potassium.UR4.UpgradeRepository.UpgradeEstimateLineRepository(service);
            var estimateLines = estimateLineRepo.GetAllTaskEstimateLinesForUpgrade();

            Log($"Retrieved {estimateLines.Count()} estimate lines for upgrade", TraceEventType.Information);

            UpgradeEstimateLines(estimateLines);
        }

        /// <summary>
        /// Wraps the given service in its own batch and flushes it after the loop, so it can also
        /// be called directly with a caller-supplied set of lines.
        /// </summary>
        public void UpgradeEstimateLines(IEnumerable<EstimateLine> estimateLines)
        {
            var organizationService = new PVSBatchOrganizationService(service);
            // Lines without a task are dropped and the rest are grouped by task id, so each task
            // gets exactly one update however many lines it has.
            var estimateLinesGroupedByTask = estimateLines
                .Where(k => k.msdyn_Task != null)
                .ToLookup(k => k.msdyn_Task.Id);

            Log($"Starting upgrade of {estimateLinesGroupedByTask.Count} tasks", TraceEventType.Information);

            var upgradedTasks = 0;
            var deactivatedEstimateLines = 0;

            foreach (var estimateLineGroup in estimateLinesGroupedByTask)
            {
                var task = new ProjectTask { Id = estimateLineGroup.Key };
                // Only the first matching line of each transaction type is used; further time or
                // sales-time lines of the same task are neither copied nor deactivated.
                var costEstimateLine = estimateLineGroup.Where(el => TransactionTypeDescriptor.Time.IsDescribingTransactionTypeOf(el)).FirstOrDefault();
                var salesEstimateLine = estimateLineGroup.Where(el => TransactionTypeDescriptor.UnbilledSalesTime.IsDescribingTransactionTypeOf(el)).FirstOrDefault();
                if (costEstimateLine != null)
                {
                    task.SetCostEstimateContour(costEstimateLine);

                    // The effort contour comes from the cost line's per-day distribution and is
                    // set only when that distribution is non-null.
                    var costEstEffortDistribution = costEstimateLine.GetPerDayEffortDistribution();
                    if (costEstEffortDistribution != null)
                    {
                        task.SetEffortContour(costEstEffortDistribution);
                    }
                }
                if(salesEstimateLine != null)
                {
                    task.SetSalesEstimateContour(salesEstimateLine);
                }

                // The task is updated even when neither line was found, in which case the entity
                // holds only its Id.
                organizationService.Update(task);
                upgradedTasks++;

                // Deactivation is issued after the task update, so the contours are written before
                // their source lines are marked inactive.
                if (costEstimateLine != null)
                {
                    organizationService.Update(InitInactiveEstimateLine(costEstimateLine.Id));
                    deactivatedEstimateLines++;
                }
                if (salesEstimateLine != null)
                {
                    organizationService.Update(InitInactiveEstimateLine(salesEstimateLine.Id));
                    deactivatedEstimateLines++;
                }
            }

            organizationService.FlushBatch();

            Log($"Finished upgrade of {upgradedTasks} tasks", TraceEventType.Information);
            Log($"Finished deactivation of {deactivatedEstimateLines} estimate lines", TraceEventType.Information);
        }

        /// <summary>
        /// Builds an entity that sets the line's state to Inactive and its status reason to
        /// Invalid, touching no other columns.
        /// </summary>
        private EstimateLine InitInactiveEstimateLine(Guid estimateLineId)
        {
            return new EstimateLine()
            {
                Id = estimateLineId,
                statecode = EstimateLineState.Inactive,
                statuscode = estimateline_statuscode.Invalid.ToOptionSetValue()
            };
        }

        /// <summary>
        /// Every message in this class goes through this single null check, so the class works
        /// without a logger.
        /// </summary>
        private void Log(string message, TraceEventType eventType)
        {
            if(logger != null)
            {
                logger.Log(message, eventType);
            }
        }
    }
}
