/*
 * Extends OpportunityLineRepository with one query that returns the lines belonging to a given set
 * of opportunities and still lacking a line item number.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OpportunityRepository = Microsoft.Dynamics.ProjectService.Common.Repository.OpportunityRepository;

namespace PSPackage.Upgrade
{
    using crm = Microsoft.Dynamics.ProjectService.Common.DataContracts;

    public class UpgradeOpportunityLineRepository : Microsoft.Dynamics.ProjectService.Common.Repository.OpportunityLineRepository
    {
        public UpgradeOpportunityLineRepository(IOrganizationService service)
            : base(service)
        {
        }

        public IEnumerable<crm.OpportunityLine> GetOpportunityLinesFromOpportunitesWithNoLineItemNumber(IEnumerable<crm.Opportunity> opportunities, ColumnSet columns = null)
        {
            // Returns an empty sequence without querying when there are no opportunities, so the
            // In condition is never built from an empty array.
            if (opportunities == null || !opportunities.Any())
            {
                return Enumerable.Empty<crm.OpportunityLine>();
            }

            var query = new QueryExpression
            {
                EntityName = this.EntityLogicalName,
                ColumnSet = columns ?? new ColumnSet(true)
            };

            // The opportunity Ids are converted to strings to serve as the values of the In
            // condition.
            var opportunityIdArray = opportunities.Select(x => x.Id.ToString()).ToArray();
            query.Criteria.AddCondition("opportunityid", ConditionOperator.In, opportunityIdArray);
            query.Criteria.AddCondition("lineitemnumber", ConditionOperator.Null);

            return this.RetrieveEntities(query);
        }
    }
}
