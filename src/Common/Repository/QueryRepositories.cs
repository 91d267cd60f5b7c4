using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using DC = Microsoft.Dynamics.ProjectService.Common.DataContracts;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// Opportunities (opportunity).
    /// </summary>
    public class OpportunityRepository : EntityRepository<DC.Opportunity>
    {
        public OpportunityRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Every opportunity whose msdyn_ordertype is the given order type.
        /// </summary>
        public IEnumerable<DC.Opportunity> GetOpportunitiesBasedOnOrderType(DC.opportunity_ordertype orderType, ColumnSet columns)
        {
            var query = new QueryExpression(EntityLogicalName) { ColumnSet = columns };
            query.Criteria.AddCondition("msdyn_ordertype", ConditionOperator.Equal, (int)orderType);
            return RetrievePagedEntities(query);
        }
    }

    /// <summary>
    /// Project tasks (msdyn_projecttask).
    /// </summary>
    public class ProjectTaskRepository : EntityRepository<crm.ProjectTask>
    {
        public ProjectTaskRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The tasks of the given projects that carry a planned cost, with their project and cost.
        /// </summary>
        public IEnumerable<crm.ProjectTask> RetrieveProjectTasksWithCostForProjectIds(Guid[] projectIds)
        {
            var query = ProjectQuery.For(EntityLogicalName, projectIds, "msdyn_plannedcost");
            query.Criteria.AddCondition("msdyn_plannedcost", ConditionOperator.NotNull);
            return RetrievePagedEntities(query);
        }
    }

    /// <summary>
    /// Actuals (msdyn_actual).
    /// </summary>
    public class ActualRepository : EntityRepository<crm.Actual>
    {
        public ActualRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The actuals of the given projects that have any of the given transaction types, with
        /// their project and amount.
        /// </summary>
        public IEnumerable<crm.Actual> RetrieveActualsForProjectIds(Guid[] projectIds, IEnumerable<TransactionTypeDescriptor> transactionTypes)
        {
            var query = ProjectQuery.For(EntityLogicalName, projectIds, "msdyn_amount");
            query.Criteria.AddFilter(TransactionTypeDescriptor.GetFilterExpressionForInclusionOfTransactionTypes(transactionTypes));
            return RetrievePagedEntities(query);
        }
    }

    /// <summary>
    /// Estimate lines (msdyn_estimateline).
    /// </summary>
    public class EstimateLineRepository : EntityRepository<crm.EstimateLine>
    {
        public EstimateLineRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The active Expense estimate lines of the given projects, with their project and amount;
        /// inactive lines are invalidated ones and are left out.
        /// </summary>
        public IEnumerable<crm.EstimateLine> RetrieveExpenseEstimateLinesForProjectIds(Guid[] projectIds)
        {
            var query = ProjectQuery.For(EntityLogicalName, projectIds, "msdyn_amount");
            query.Criteria.AddFilter(TransactionTypeDescriptor.GetFilterExpressionForInclusionOfTransactionTypes(new[] { TransactionTypeDescriptor.Expense }));
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)crm.EstimateLineState.Active);
            return RetrievePagedEntities(query);
        }
    }

    /// <summary>
    /// The query shared by the cost repositories: records whose msdyn_project is one of the ids.
    /// </summary>
    internal static class ProjectQuery
    {
        public static QueryExpression For(string entityName, Guid[] projectIds, string amountColumn)
        {
            var query = new QueryExpression(entityName) { ColumnSet = new ColumnSet("msdyn_project", amountColumn) };
            query.Criteria.AddCondition("msdyn_project", ConditionOperator.In, projectIds.Cast<object>().ToArray());
            return query;
        }
    }

    /// <summary>
    /// Bookable resources (bookableresource).
    /// </summary>
    public class BookableResourceRepository : EntityRepository<crm.BookableResource>
    {
        /// <summary>
        /// A generic resource is a bookable resource whose resourcetype option is 1 (Generic).
        /// </summary>
        private const int GenericResourceType = 1;

        public BookableResourceRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The id of the generic resource, or Guid.Empty, which matches no booking, when the
        /// organization has none.
        /// </summary>
        public static Guid GetGenericResourceId(IOrganizationService service)
        {
            var query = new QueryExpression(crm.BookableResource.EntityLogicalName) { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("resourcetype", ConditionOperator.Equal, GenericResourceType);
            var genericResource = service.RetrieveMultiple(query).Entities.FirstOrDefault();
            return genericResource == null ? Guid.Empty : genericResource.Id;
        }
    }

    /// <summary>
    /// Competency requirements (msdyn_characteristicreqforteammember).
    /// </summary>
    public class CompetencyRequirementRepository : EntityRepository<crm.CompetencyRequirement>
    {
        /// <summary>
        /// The columns a competency requirement is migrated from.
        /// </summary>
        public static readonly string[] DefaultColumns = { "msdyn_name", "msdyn_characteristic", "msdyn_ratingvalue", "msdyn_resourcerequirementid" };

        public CompetencyRequirementRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Booking setup metadata (msdyn_bookingsetupmetadata): one record per schedulable entity,
    /// named in msdyn_entitylogicalname, with its default committed booking status in
    /// msdyn_defaultbookingcommittedstatus.
    /// </summary>
    public class BookingSetupMetaDataRepository : EntityRepository<crm.BookingSetupMetadata>
    {
        public const string EntityNameAttribute = "msdyn_entitylogicalname";
        public const string DefaultBookingStatusAttribute = "msdyn_defaultbookingcommittedstatus";

        public BookingSetupMetaDataRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The metadata record for the entity, or null when it has none.
        /// </summary>
        public crm.BookingSetupMetadata GetByWorkName(string entityName)
        {
            var query = new QueryExpression(EntityLogicalName) { ColumnSet = new ColumnSet(EntityNameAttribute, DefaultBookingStatusAttribute) };
            query.Criteria.AddCondition(EntityNameAttribute, ConditionOperator.Equal, entityName);
            return RetrieveEntities(query).FirstOrDefault();
        }
    }

    /// <summary>
    /// Booking statuses (bookingstatus). A status has a status option (see
    /// OptionSetValueMappingStatus) and a commit type in msdyn_committype: 192350000 canceled,
    /// 192350001 committed (hard book), 192350002 tentative (soft book).
    /// </summary>
    public class BookingStatusRepository : EntityRepository<crm.BookingStatus>
    {
        public const string CommitTypeAttribute = "msdyn_committype";

        public BookingStatusRepository(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// The booking status with this status and commit type, else a new one with them, named
        /// name (null leaves it unnamed for a label step to name).
        /// </summary>
        public crm.BookingStatus FindOrCreateStatusAndCommitType(int status, OptionSetValue commitType, string name)
        {
            var query = new QueryExpression(EntityLogicalName) { ColumnSet = new ColumnSet("name", "status", CommitTypeAttribute) };
            query.Criteria.AddCondition("status", ConditionOperator.Equal, status);
            query.Criteria.AddCondition(CommitTypeAttribute, ConditionOperator.Equal, commitType.Value);

            var newStatus = new crm.BookingStatus { Name = name, Status = new OptionSetValue(status) };
            newStatus[CommitTypeAttribute] = commitType;
            return FindOrCreate(query, newStatus);
        }
    }

    /// <summary>
    /// Requirement statuses (msdyn_requirementstatus), told apart by their msdyn_status option
    /// (the values of crm.RequirementStatusCode).
    /// </summary>
    public class RequirementStatusRepository : EntityRepository<Entity>
    {
        public RequirementStatusRepository(IOrganizationService service) : base(service)
        {
        }

        public override string EntityLogicalName
        {
            get { return "msdyn_requirementstatus"; }
        }

        /// <summary>
        /// The requirement status with this msdyn_status, else a new one named after the status.
        /// </summary>
        public static Entity FindOrCreateByStatus(IOrganizationService service, crm.RequirementStatusCode status)
        {
            var repository = new RequirementStatusRepository(service);
            var query = new QueryExpression(repository.EntityLogicalName) { ColumnSet = new ColumnSet("msdyn_name", "msdyn_status") };
            query.Criteria.AddCondition("msdyn_status", ConditionOperator.Equal, (int)status);

            var newStatus = new Entity(repository.EntityLogicalName);
            newStatus["msdyn_name"] = status.ToString();
            newStatus["msdyn_status"] = new OptionSetValue((int)status);
            return repository.FindOrCreate(query, newStatus);
        }
    }
}
