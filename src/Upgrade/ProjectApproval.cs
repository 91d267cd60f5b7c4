/*
 * Fills in the submitter on project approval records that have neither a submitter nor an
 * approver. DoUpdate builds the filter with CreateUpdateQuery, retrieves every matching record
 * page by page through ProjectApprovalRepository, and copies each record's msdyn_bookableresource
 * into msdyn_SubmittedBy. Upgrade only forwards to DoUpdate, so either one can serve as the entry
 * point.
 */
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Linq;

namespace PSPackage.Upgrade
{
    using crm = Microsoft.Dynamics.ProjectService.Common.DataContracts;

    class ProjectApproval
    {
		public ProjectApproval()
		{
		}

		public void Upgrade(IOrganizationService organizationService)
		{
			DoUpdate(organizationService);
		}

        public void DoUpdate(IOrganizationService organizationService)
        {
            var query = CreateUpdateQuery();
            ProjectApprovalRepository approvalRepository = RepositoryFactory.GetRepository<ProjectApprovalRepository>(organizationService);
            
            IEnumerable<crm.ProjectApproval> projectApprovalsToBeUpdated = approvalRepository.RetrievePagedEntities(query);
            // A null or empty result ends the method without calling UpdateMultiple.
            if (projectApprovalsToBeUpdated != null && projectApprovalsToBeUpdated.Any())
            {
                // Each update object carries only the Id and the new submitter. A record whose
                // bookable resource is null keeps a null submitter, so it still matches the query
                // on a later run.
                IEnumerable<crm.ProjectApproval> updatedProjectApprovals = projectApprovalsToBeUpdated.Select(projectApproval => new crm.ProjectApproval
                                                                             {
                                                                                 Id = projectApproval.Id,
                                                                                 msdyn_SubmittedBy = projectApproval.msdyn_bookableresource
                                                                             });
                approvalRepository.UpdateMultiple(updatedProjectApprovals);
            }
        }

        public QueryExpression CreateUpdateQuery()
		{
			return new QueryExpression()
			{
				EntityName = "msdyn_projectapproval",
				ColumnSet = new ColumnSet("msdyn_bookableresource", "msdyn_submittedby", "msdyn_approvedby"),
				Criteria = new FilterExpression(LogicalOperator.And)
				{
					Conditions = { new ConditionExpression("msdyn_submittedby", ConditionOperator.Null), new ConditionExpression("msdyn_approvedby", ConditionOperator.Null) }
				}
			};
		}
	}
}
