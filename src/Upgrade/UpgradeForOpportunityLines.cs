/*
 * Gives opportunity lines that have no line item number a number, limited to work-based
 * opportunities. Upgrade first fetches those opportunities, then their unnumbered lines.
 * SetLineItemNumberOnOpportunityLines groups the lines by opportunity and asks
 * ContractLineMapHelper for a starting number for each group. It then numbers the lines in steps
 * of 100 and writes every changed line back in one UpdateMultiple call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using Microsoft.Dynamics.ProjectService.Plugins;
using ProjectServiceRepository = Microsoft.Dynamics.ProjectService.Common.Repository;

namespace PSPackage.Upgrade
{
    using crm = Microsoft.Dynamics.ProjectService.Common.DataContracts;

    public class UpgradeForOpportunityLines
    {
        /// <summary>
        /// May be null; Log checks it before each write.
        /// </summary>
        private TraceLogger logger;
        private IOrganizationService service;

        public UpgradeForOpportunityLines(IOrganizationService service, TraceLogger logger)
        {
            this.logger = logger;
            this.service = service;
        }

        public void Upgrade()
        {
            this.Log("Starting to upgrade opportunity lines", TraceEventType.Information);
            var opportunityLinesForUpgrade = this.GetOpportunityLinesForUpgrade();
            SetLineItemNumberOnOpportunityLines(opportunityLinesForUpgrade);
        }

        private IEnumerable<crm.OpportunityLine> GetOpportunityLinesForUpgrade()
        {
            var opportunityRepository = ProjectServiceRepository.RepositoryFactory.GetRepository<ProjectServiceRepository.OpportunityRepository>(service);
            var opportunityLineRepository = new UpgradeOpportunityLineRepository(service);

            // Only the opportunity Ids are used, to build the In filter, so no columns are
            // requested.
            var opportunities = opportunityRepository.GetOpportunitiesBasedOnOrderType(crm.opportunity_ordertype.WorkBased, new ColumnSet(false));
            var opportunityLines = opportunityLineRepository.GetOpportunityLinesFromOpportunitesWithNoLineItemNumber(
                opportunities,
                new ColumnSet("lineitemnumber", "opportunityid"));

            return opportunityLines;
        }

        public void SetLineItemNumberOnOpportunityLines(IEnumerable<crm.OpportunityLine> oppLines)
        {
            if (oppLines == null || !oppLines.Any())
            {
                return;
            }

            // Lines with no opportunity reference, or that already have a number, are dropped
            // here, so they are never updated. The lookup keys the remaining lines by opportunity
            // Guid.
            var lookup = oppLines.Where(x => x.OpportunityId != null && !x.LineItemNumber.HasValue).ToLookup(k => k.OpportunityId.Id, v => v);
            var lineToUpdate = new List<crm.OpportunityLine>();

            foreach (var group in lookup)
            {
                var opportunityId = group.Key;
                // Called once per opportunity rather than once per line. For example, if it
                // returns 300, three lines in that group get 300, 400 and 500, in the order they
                // were retrieved.
                var lineItemNumber = this.GetNewLineItemNumber(opportunityId);

                foreach (var oppLine in group)
                {
                    oppLine.LineItemNumber = lineItemNumber;
                    lineItemNumber = lineItemNumber + 100;
                }

                // The whole group is queued only after every line in it has been numbered.
                lineToUpdate.AddRange(group);
            }

            var repo = ProjectServiceRepository.RepositoryFactory.GetRepository<ProjectServiceRepository.OpportunityLineRepository>(service);
            // If every line was filtered out, this receives an empty list.
            repo.UpdateMultiple(lineToUpdate);
        }

        private int GetNewLineItemNumber(Guid opportunityId)
        {
            var oppReference = new EntityReference("opportunity", opportunityId);
            var lineItemNumber = ContractLineMapHelper.GetNewLineItemNumber(service, oppReference, "opportunityproduct", "opportunityid");
            return lineItemNumber;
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
