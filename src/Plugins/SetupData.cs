using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Plugins
{
    /// <summary>
    /// Sets up the scheduling records Project Service relies on. Each find-or-create step looks its
    /// record up by a key first and creates it only when it is missing, so a rerun adds nothing.
    /// </summary>
    public class SetupData
    {
        private const int EnglishLanguageCode = 1033;

        /// <summary>
        /// Commit type (msdyn_committype) of canceled booking statuses.
        /// </summary>
        private const int CanceledCommitType = 192350000;

        private const string ScheduleBoardSettingEntity = "msdyn_scheduleboardsetting";
        private const string UnscheduledProjectTabName = "Unscheduled Project Requirements";
        private const string MaintainBookingsName = "Maintain Bookings";

        /// <summary>
        /// Labels by language code: default requirement name, hard book, soft book. Languages
        /// without an entry use English.
        /// </summary>
        private static readonly Dictionary<int, string[]> LabelsByLanguage = new Dictionary<int, string[]>
        {
            { EnglishLanguageCode, new[] { "Resource Requirement", "Hard Book", "Soft Book" } }
        };

        private string[] labels = LabelsByLanguage[EnglishLanguageCode];

        public SetupData(IOrganizationService organizationService)
        {
            OrganizationService = organizationService;
        }

        protected IOrganizationService OrganizationService { get; private set; }

        /// <summary>
        /// Reads the organization's base language (organization.languagecode), which the labels
        /// below are given in.
        /// </summary>
        public void InitExecutionContext()
        {
            var query = new QueryExpression("organization") { ColumnSet = new ColumnSet("languagecode") };
            var organization = OrganizationService.RetrieveMultiple(query).Entities.FirstOrDefault();
            string[] found;
            labels = organization != null && LabelsByLanguage.TryGetValue(organization.GetAttributeValue<int>("languagecode"), out found)
                ? found
                : LabelsByLanguage[EnglishLanguageCode];
        }

        /// <summary>
        /// Asks the scheduling solution to set up its default configuration (msdyn_FpsAction type 4),
        /// which it leaves as it is when it exists.
        /// </summary>
        public void InitializeURS()
        {
            var request = new OrganizationRequest("msdyn_FpsAction");
            request.Parameters.Add("Type", 4);
            OrganizationService.Execute(request);
        }

        /// <summary>
        /// A schedule board tab (msdyn_scheduleboardsetting, found by msdyn_tabname) listing the
        /// unscheduled requirements of projects.
        /// </summary>
        public void AddUnscheduledProjectTabOnScheduleBoard()
        {
            FindOrCreateScheduleBoardSetting(UnscheduledProjectTabName);
        }

        /// <summary>
        /// Canceled booking statuses must have the canceled commit type; those that lack it are
        /// updated, so a rerun writes nothing.
        /// </summary>
        public void FindAndUpdateCanceledStatus(BookingStatusRepository bookingStatusRepository)
        {
            var query = new QueryExpression(crm.BookingStatus.EntityLogicalName) { ColumnSet = new ColumnSet(BookingStatusRepository.CommitTypeAttribute) };
            query.Criteria.AddCondition("status", ConditionOperator.Equal, (int)OptionSetValueMappingStatus.canceled);
            var otherCommitType = new FilterExpression(LogicalOperator.Or);
            otherCommitType.AddCondition(BookingStatusRepository.CommitTypeAttribute, ConditionOperator.NotEqual, CanceledCommitType);
            otherCommitType.AddCondition(BookingStatusRepository.CommitTypeAttribute, ConditionOperator.Null);
            query.Criteria.AddFilter(otherCommitType);

            var canceledStatuses = bookingStatusRepository.RetrievePagedEntities(query).ToList();
            canceledStatuses.ForEach(status => status[BookingStatusRepository.CommitTypeAttribute] = new OptionSetValue(CanceledCommitType));
            bookingStatusRepository.UpdateMultiple(canceledStatuses);
        }

        /// <summary>
        /// The booking setup metadata of msdyn_project, else a new one with defaultStatus as its
        /// default committed booking status.
        /// </summary>
        public crm.BookingSetupMetadata FindOrCreateProjectBookingSetupMetadata(EntityReference defaultStatus)
        {
            var existing = new BookingSetupMetaDataRepository(OrganizationService).GetByWorkName(crm.Project.EntityLogicalName);
            if (existing != null)
            {
                return existing;
            }

            var metadata = new crm.BookingSetupMetadata();
            metadata[BookingSetupMetaDataRepository.EntityNameAttribute] = crm.Project.EntityLogicalName;
            metadata[BookingSetupMetaDataRepository.DefaultBookingStatusAttribute] = defaultStatus;
            metadata.Id = OrganizationService.Create(metadata);
            return metadata;
        }

        /// <summary>
        /// The schedule board tab that project bookings are maintained on.
        /// </summary>
        public Entity FindOrCreateSchduleBoardSettingForMaintainBooking()
        {
            return FindOrCreateScheduleBoardSetting(MaintainBookingsName);
        }

        /// <summary>
        /// The client extension (msdyn_clientextension, found by msdyn_name) that opens the
        /// maintain-bookings web resource on that tab.
        /// </summary>
        public void FindOrCreateMaintainBookingsClientExtension()
        {
            var extension = new Entity("msdyn_clientextension");
            extension["msdyn_name"] = MaintainBookingsName;
            extension["msdyn_webresourcename"] = "msdyn_/ProjectService/MaintainBookings.js";
            extension["msdyn_scheduleboardsetting"] = FindOrCreateSchduleBoardSettingForMaintainBooking().ToEntityReference();
            FindOrCreate("msdyn_name", extension);
        }

        public string GetDefaultRequirementName()
        {
            return labels[0];
        }

        public string GetHardBookLabel()
        {
            return labels[1];
        }

        public string GetSoftBookLabel()
        {
            return labels[2];
        }

        /// <summary>
        /// A schedule board tab found by msdyn_tabname; a new one shows project requirements
        /// (msdyn_entitylogicalname msdyn_project).
        /// </summary>
        private Entity FindOrCreateScheduleBoardSetting(string tabName)
        {
            var setting = new Entity(ScheduleBoardSettingEntity);
            setting["msdyn_tabname"] = tabName;
            setting["msdyn_entitylogicalname"] = crm.Project.EntityLogicalName;
            return FindOrCreate("msdyn_tabname", setting);
        }

        /// <summary>
        /// The record of newRecord's entity whose keyAttribute equals newRecord's, else newRecord,
        /// created.
        /// </summary>
        private Entity FindOrCreate(string keyAttribute, Entity newRecord)
        {
            var query = new QueryExpression(newRecord.LogicalName) { ColumnSet = new ColumnSet(keyAttribute) };
            query.Criteria.AddCondition(keyAttribute, ConditionOperator.Equal, newRecord[keyAttribute]);
            return new EntityRepository<Entity>(OrganizationService).FindOrCreate(query, newRecord);
        }
    }
}
