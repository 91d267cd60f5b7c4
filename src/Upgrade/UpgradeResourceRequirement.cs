/*
 * Upgrades resource requirement data in a Dataverse organization to a newer schema by reading
 * records through repositories, building new or changed entities in memory and writing them back
 * in bulk. Upgrade is the only public entry point and runs the steps in a fixed order that they
 * depend on. Plugins are disabled first, then the project booking setup metadata and the list of
 * all requirements are loaded into two fields that later steps read and extend. The steps then
 * turn old relationships and fields into new records, link bookings and headers to requirements,
 * and finally rewrite requirements, bookable resources and booking status names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Dynamics.ProjectService.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Upgrade
{
    /// <summary>
    /// Runs the resource requirement upgrade on top of SetupData, which supplies
    /// OrganizationService and the shared setup helpers called here.
    /// </summary>
    public class UpgradeResourceRequirement : SetupData
    {
        /// <summary>
        /// Reference to the booking setup metadata keyed by the project entity, set by
        /// InitializeProjectBSM and stamped on new primary requirements, on migrated bookings and
        /// on every requirement; it is null until that method runs.
        /// </summary>
        private EntityReference projectBSM = null;

        /// <summary>
        /// Working set of requirements: filled by QueryResourceRequirement, extended with the
        /// primaries made by CreateProjectPrimaryRequirement, and read by the later steps; any step
        /// that reads it before the query runs throws on null.
        /// </summary>
        private List<crm.ResourceRequirement> allRequirements = null;

        private TraceLogger upgradeLogger;

        /// <summary>
        /// orgSvc is passed to SetupData, and the methods below reach the service through
        /// OrganizationService; logger receives every progress message.
        /// </summary>
        public UpgradeResourceRequirement(IOrganizationService orgSvc, TraceLogger logger)
            : base(orgSvc)
        {
            upgradeLogger = logger;
        }

        /// <summary>
        /// Order matters: plugins go off before any write; projectBSM and allRequirements must
        /// exist before primaries are created; primaries must exist before bookings without a
        /// requirement can be pointed at them; and the final requirement update must come after all
        /// steps that add to allRequirements.
        /// </summary>
        public void Upgrade(UpgradeUtility upgradeUtility)
        {
            upgradeLogger.Log("Starting to upgrade resource requirements", System.Diagnostics.TraceEventType.Information);

            // Runs first so that each create and update below on these entity types happens while
            // their plugins are disabled.
            DisablePlugins(upgradeUtility);

            InitExecutionContext();

            InitializeURS();

            InitializeProjectBSM();

            QueryResourceRequirement();

            CreateProjectPrimaryRequirement();

            MigrateCompetencyRequirement();

            MigrateResourceRequirementBookableResource();

            MigrateResourceRequirementOrganizationUnit();

            MigrateResourceCategory();

            MigrateExistingResourceRequirementBookingHeaderAndDetail();

            MigratePrimaryResourceRequirementBookingHeaderAndDetail();

            MigrateResourceRequirementBsmAndNameAndStatus();

            MigrateBookableResourceDisplayOnScheduleBoard();

            MigrateBookingStatusLabel();
        }

        /// <summary>
        /// Calls DisableAllEntityPlugins once for each of nine entity types: requirements, their
        /// four child record types, bookings, booking headers, bookable resources and booking
        /// statuses.
        /// </summary>
        private void DisablePlugins(UpgradeUtility upgradeUtility)
        {
            upgradeLogger.Log("Disabling plugins", System.Diagnostics.TraceEventType.Information);

            upgradeUtility.DisableAllEntityPlugins(crm.ResourceRequirement.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.RequirementCharacteristic.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.RequirementResourcePreference.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.RequirementOrganizationUnit.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.RequirementResourceCategory.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.BookableResourceBooking.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.BookableResourceBookingHeader.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.BookableResource.EntityLogicalName);
            upgradeUtility.DisableAllEntityPlugins(crm.BookingStatus.EntityLogicalName);

            upgradeLogger.Log("Done disabling plugins", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Migrate all existing competency requirement to requirement characteristic
        /// </summary>
        protected void MigrateCompetencyRequirement()
        {
            upgradeLogger.Log("Migrating competency requirement to requirement characteristic", System.Diagnostics.TraceEventType.Information);

            // The query asks for the repository's default columns plus statecode and statuscode,
            // which the second pass copies.
            CompetencyRequirementRepository compReqRepo = RepositoryFactory.GetRepository<CompetencyRequirementRepository>(OrganizationService);

            var qe = new QueryExpression("msdyn_characteristicreqforteammember");
            qe.ColumnSet = new ColumnSet(CompetencyRequirementRepository.DefaultColumns);
            qe.ColumnSet.AddColumns("statecode", "statuscode");

            var competencyRequirements = compReqRepo.RetrievePagedEntities(qe).ToList();

            if (competencyRequirements.Any())
            {
                // Name, characteristic, rating value and owning requirement come straight from the
                // competency row; state is left for the second pass.
                var requirementCharacteristics = competencyRequirements.Select(compReq => new crm.RequirementCharacteristic
                {
                    msdyn_name = compReq.msdyn_name,
                    msdyn_Characteristic = compReq.msdyn_Characteristic,
                    msdyn_RatingValue = compReq.msdyn_ratingvalue,
                    msdyn_ResourceRequirement = compReq.msdyn_resourcerequirementid
                }).ToList();

                var requirementCharacteristicRepo = RepositoryFactory.GetRepository<RequirementCharacteristicRepository>(OrganizationService);

                requirementCharacteristicRepo.CreateMultiple(ref requirementCharacteristics);

                int count = 0;
                // Pairs the created records with the source rows by position, so the list after
                // CreateMultiple must be in the same order as competencyRequirements. Each source
                // row needs a statecode, because .Value throws when it is null.
                requirementCharacteristics.ForEach(reqChr =>
                {
                    reqChr.statecode = competencyRequirements[count].statecode.Value;
                    reqChr.statuscode = competencyRequirements[count].statuscode;
                    count++;
                });

                // Sends only the characteristics marked Inactive; with no inactive rows an empty
                // sequence is passed.
                requirementCharacteristicRepo.UpdateMultiple(
                    requirementCharacteristics.Where<crm.RequirementCharacteristic>(
                        chr => chr.statecode == crm.requirementcharacteristicState.Inactive));
            }

            upgradeLogger.Log("Done migrating competency requirement to requirement characteristic", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Migrate n:n relationship (msdyn_resourcerequirement_bookableresource) to preference entity
        /// </summary>
        protected void MigrateResourceRequirementBookableResource()
        {
            upgradeLogger.Log("Migrating n:n relationship [ResourceRequirement:BookableResource] to requirement resource preference entity", System.Diagnostics.TraceEventType.Information);

            var requirementBookableRepo = RepositoryFactory.GetRepository<ResourceRequirementBookableResourceRepository>(OrganizationService);

            // The fetch names no attributes and has no filter, so it pages through every row of
            // the intersect entity; the two id columns are read from each row below.
            var fetch = string.Format(@"
            <fetch distinct='false' mapping='logical'>
                <entity name='{0}' >                    
                </entity>
            </fetch>", requirementBookableRepo.EntityLogicalName);

            var relationships = requirementBookableRepo.RetrievePagedEntities(fetch);

            if (relationships.Any())
            {
                // Each row must carry both msdyn_resourcerequirementid and bookableresourceid,
                // because the Guid casts throw when either is missing. Names are left empty.
                var requirementPreferences = relationships.Select(rel => new crm.RequirementResourcePreference
                {
                    msdyn_name = string.Empty,

                    msdyn_PreferenceType = new OptionSetValue((int)crm.requirementresourcepreference_msdyn_preferencetype.Resource),

                    msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, ((Guid)rel["msdyn_resourcerequirementid"])),

                    msdyn_BookableResource = new EntityReference(crm.BookableResource.EntityLogicalName, ((Guid)rel["bookableresourceid"]))
                }).ToList();

                var requirementPreferenceRepo = RepositoryFactory.GetRepository<RequirementResourcePreferenceRepository>(OrganizationService);

                requirementPreferenceRepo.CreateMultiple(ref requirementPreferences);
            }

            upgradeLogger.Log("Done migrating n:n relationship [ResourceRequirement:BookableResource] to requirement resource preference entity", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Migrate n:n relationship (msdyn_resourcerequirement_organizationalunit) to unit entity
        /// </summary>
        protected void MigrateResourceRequirementOrganizationUnit()
        {
            upgradeLogger.Log("Migrating n:n relationship [ResourceRequirement:OrganizationUnit] to requirement organization unit entity", System.Diagnostics.TraceEventType.Information);

            var requirementOrgUnitRepo = RepositoryFactory.GetRepository<ResourceRequirementOrganizationUnitRepository>(OrganizationService);

            var fetch = string.Format(@"
            <fetch distinct='false' mapping='logical'>
                <entity name='{0}' >                    
                </entity>
            </fetch>", requirementOrgUnitRepo.EntityLogicalName);

            var relationships = requirementOrgUnitRepo.RetrievePagedEntities(fetch);

            if (relationships.Any())
            {
                // Both msdyn_resourcerequirementid and msdyn_organizationalunitid are cast
                // straight to Guid, so a row missing either one throws.
                var requirementOrgUnits = relationships.Select(rel => new crm.RequirementOrganizationUnit
                {
                    msdyn_name = string.Empty,

                    msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, ((Guid)rel["msdyn_resourcerequirementid"])),

                    msdyn_OrganizationalUnit =  new EntityReference(crm.OrganizationalUnit.EntityLogicalName, ((Guid)rel["msdyn_organizationalunitid"]))
                }).ToList();

                var requirementOrgUnitRepository = RepositoryFactory.GetRepository<RequirementOrganizationUnitRepository>(OrganizationService);

                requirementOrgUnitRepository.CreateMultiple(ref requirementOrgUnits);
            }

            upgradeLogger.Log("Done migrating n:n relationship [ResourceRequirement:OrganizationUnit] to requirement organization unit entity", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Migrate role field to REsourceCategory entity
        /// </summary>
        protected void MigrateResourceCategory()
        {
            upgradeLogger.Log("Migrating role filed on resource requirement to resource category entity", System.Diagnostics.TraceEventType.Information);

            var resourceCategories = allRequirements.Where(req => req.msdyn_roleid != null).Select(req => new crm.RequirementResourceCategory
            {
                msdyn_name = string.Empty,

                msdyn_ResourceCategory = req.msdyn_roleid,

                msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, req.Id)
            }).ToList();

            // Creates nothing, and makes no repository call, when no requirement has a role.
            if (resourceCategories.Any())
            {
                var requirementResourceCategoryRepo = RepositoryFactory.GetRepository<RequirementResourceCategoryRepository>(OrganizationService);

                requirementResourceCategoryRepo.CreateMultiple(ref resourceCategories);
            }

            upgradeLogger.Log("Done migrating role filed on resource requirement to resource category entity", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Sets projectBSM from the booking setup metadata found for the project entity name. Only
        /// when none exists does it first add the unscheduled project tab, update the canceled
        /// status, find or create the committed status, and then find or create the metadata that
        /// references that status.
        /// </summary>
        protected void InitializeProjectBSM()
        {
            upgradeLogger.Log("Initializing project booking setup metadate", System.Diagnostics.TraceEventType.Information);

            var projectBsmRepo = RepositoryFactory.GetRepository<BookingSetupMetaDataRepository>(OrganizationService);

            var projectBsm = projectBsmRepo.GetByWorkName(crm.Project.EntityLogicalName);

            if (projectBsm == null)
            {
                AddUnscheduledProjectTabOnScheduleBoard();

                // The same repository serves both status calls, and the canceled status is handled
                // before the committed one.
                var bookingStatusRepo = new BookingStatusRepository(OrganizationService);

                FindAndUpdateCanceledStatus(bookingStatusRepo);

                // MigrateBookingStatusLabel later calls this with the same arguments, so both
                // paths resolve the committed status the same way.
                var status = bookingStatusRepo.FindOrCreateStatusAndCommitType((int)OptionSetValueMappingStatus.committed, new OptionSetValue(192350001), null);

                projectBsm = FindOrCreateProjectBookingSetupMetadata(status.ToEntityReference());
            }

            // Stored as a reference, because callers only need to set lookup fields to it.
            projectBSM = projectBsm.ToEntityReference();

            upgradeLogger.Log("Done initializing project booking setup metadate", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Loads every requirement that belongs to a project into allRequirements. Because the link
        /// is an inner join on msdyn_projectid, requirements without a project are left out, and
        /// each loaded one has a project reference.
        /// </summary>
        protected void QueryResourceRequirement()
        {
            upgradeLogger.Log("Retrieving all resource requirements", System.Diagnostics.TraceEventType.Information);

            var resourceRequirementRepo = RepositoryFactory.GetRepository<ResourceRequirementRepository>(OrganizationService);

            var qe = new QueryExpression(crm.ResourceRequirement.EntityLogicalName);

            // These columns are what later steps read: role for resource categories, primary flag
            // and project for primary lookups, request status and name for the final update.
            qe.ColumnSet = new ColumnSet("msdyn_roleid", "msdyn_isprimary", "msdyn_projectid", "msdyn_requeststatus", "msdyn_name");
            qe.LinkEntities.Add(new LinkEntity(crm.ResourceRequirement.EntityLogicalName, crm.Project.EntityLogicalName, "msdyn_projectid", "msdyn_projectid", JoinOperator.Inner));
            // The project subject comes back as the aliased attribute project.msdyn_subject, which
            // MigrateResourceRequirementBsmAndNameAndStatus reads to rename requirements.
            qe.LinkEntities[0].Columns.AddColumn("msdyn_subject");
            qe.LinkEntities[0].EntityAlias = "project";

            allRequirements = resourceRequirementRepo.RetrievePagedEntities(qe).ToList();

            upgradeLogger.Log("Done retrieving all resource requirements", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Gives every non-template project without a primary requirement a new one, creates those
        /// records, and appends them to allRequirements so that the booking and final update steps
        /// see them.
        /// </summary>
        protected void CreateProjectPrimaryRequirement()
        {
            upgradeLogger.Log("Creating primary resource requirements for projects", System.Diagnostics.TraceEventType.Information);

            ProjectRepository projectRepo = RepositoryFactory.GetRepository<ProjectRepository>(OrganizationService);

            var qe = new QueryExpression(crm.Project.EntityLogicalName);

            qe.ColumnSet = new ColumnSet("msdyn_subject", "msdyn_istemplate", "msdyn_scheduledstart", "msdyn_scheduledend", "msdyn_calendarid");

            // Templates are excluded, so they never get a primary here.
            qe.Criteria.AddCondition("msdyn_istemplate", ConditionOperator.Equal, false);

            var projects = projectRepo.RetrievePagedEntities(qe);

            // Keyed by project id; if one project already had two primaries, ToDictionary throws
            // on the duplicate key and the upgrade stops.
            Dictionary<Guid, crm.ResourceRequirement> existingPrimaryRequirements = allRequirements.Where(r => r.msdyn_IsPrimary == true).ToDictionary(req => req.msdyn_projectid.Id);

            // A project is skipped when any primary already points at it. For example, with
            // projects A, B and C and one primary on B, only A and C get a new primary.
            IEnumerable<crm.Project> projectsWithoutPrimaryReq = projects.Where(prj => !existingPrimaryRequirements.ContainsKey(prj.Id));

            // Create primary resource requirement if project doesn't have one
            var allPrimaryRequirements = projectsWithoutPrimaryReq.Select(prj => new crm.ResourceRequirement
            {
                msdyn_name = prj.msdyn_subject,

                msdyn_projectid = prj.ToEntityReference(),

                msdyn_fromdate = prj.GetStartDate(),

                msdyn_todate = prj.msdyn_scheduledend,

                msdyn_duration = 0,

                msdyn_allocationmethod = new OptionSetValue((int)crm.resourcerequirement_msdyn_allocationmethod.HoursPerDay),

                msdyn_CalendarId = prj.msdyn_calendarid,

                msdyn_IsPrimary = true,

                msdyn_Status = RequirementStatusRepository.FindOrCreateByStatus(OrganizationService, crm.RequirementStatusCode.Active).ToEntityReference(),

                msdyn_BookingSetupMetadataId = projectBSM
            }).ToList();

            var requirementRepo = RepositoryFactory.GetRepository<ResourceRequirementRepository>(OrganizationService);

            // Passed by ref so the repository can hand back the list it created; the appended
            // records must carry their Ids, because later steps reference them by Id.
            requirementRepo.CreateMultiple(ref allPrimaryRequirements);

            // Added after creation, so the final update writes the new primaries again with BSM
            // and recomputed status.
            allRequirements.AddRange(allPrimaryRequirements);

            upgradeLogger.Log("Done creating primary resource requirements for projects", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Copy ResourceRequirement reference from old n:n relationship(msdyn_resourcerequirement_bookingheader) to new fields on header and details
        /// </summary>
        protected void MigrateExistingResourceRequirementBookingHeaderAndDetail()
        {
            upgradeLogger.Log("Migrating n:n relationship [ResourceRequirement:BookingHeader] to resource requirement fields", System.Diagnostics.TraceEventType.Information);

            var bookingDetailRepo = RepositoryFactory.GetRepository<ResourceBookingDetailRepository>(OrganizationService);

            // Each result row is one combination of header, linked requirement and booking under
            // that header; headers with no intersect row or no booking produce no rows.
            var fetch = string.Format(@"
            <fetch distinct='false' mapping='logical' aggregate='false'> 
                <entity name='{0}'>
                    <attribute name='bookableresourcebookingheaderid'/>
                    <attribute name='msdyn_resourcerequirement' alias='headerresourcerequirement'/>          
                    <link-entity name='msdyn_resourcerequirement_bookingheader' from='bookableresourcebookingheaderid' to='bookableresourcebookingheaderid' visible='false' intersect='true'>
                        <link-entity name='msdyn_resourcerequirement' from='msdyn_resourcerequirementid' to='msdyn_resourcerequirementid' alias='resourcerequirement'>
                            <attribute name='msdyn_resourcerequirementid' alias='resourcerequirementid'/>
                        </link-entity>
                    </link-entity>    
                    <link-entity name='{1}' from='header' >
                        <attribute name='bookableresourcebookingid' alias='bookableresourcebookingid'/>                        
                        <attribute name='msdyn_resourcerequirement' alias='bookingresourcerequirement'/>                       
                    </link-entity >                 
                </entity>
            </fetch>", crm.BookableResourceBookingHeader.EntityLogicalName, crm.BookableResourceBooking.EntityLogicalName);

            var relResult = bookingDetailRepo.RetrievePagedEntities(fetch);

            if (relResult.Any())
            {
                // Booking id and requirement id arrive as aliased values from the linked entities,
                // so both are unwrapped from AliasedValue before the Guid cast. The booking also
                // gets projectBSM.
                var bookingDetails = relResult.Select(ent =>
                {
                    var detail = new crm.BookableResourceBooking();
                    detail.Id = (Guid)((AliasedValue)ent.Attributes["bookableresourcebookingid"]).Value;
                    detail.msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, (Guid)((AliasedValue)ent.Attributes["resourcerequirementid"]).Value);
                    detail.msdyn_BookingSetupMetadataId = projectBSM;
                    return detail;
                });

                var bookingDetailUpdateRepo = RepositoryFactory.GetRepository<ResourceBookingDetailRepository>(OrganizationService);

                // bookingDetails is a lazy Select, so the rows are projected while this update
                // enumerates them.
                bookingDetailUpdateRepo.UpdateMultiple(bookingDetails);

                // The header id is a column of the root entity, so it is read without
                // AliasedValue. Rows are grouped per header, and the header takes the requirement
                // of its first row. For example, three bookings under one header give one header
                // update.
                var bookingHeaders = relResult.GroupBy(ent => (Guid)ent.Attributes["bookableresourcebookingheaderid"])
                    .Select(bookings =>
                    {
                        var header = new crm.BookableResourceBookingHeader();
                        header.Id = bookings.Key;
                        header.msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, (Guid)((AliasedValue)bookings.First().Attributes["resourcerequirementid"]).Value);
                        return header;
                    });

                var bookingHeaderRepo = RepositoryFactory.GetRepository<ResourceBookingHeaderRepository>(OrganizationService);

                bookingHeaderRepo.UpdateMultiple(bookingHeaders);
            }

            upgradeLogger.Log("Done migrating n:n relationship [ResourceRequirement:BookingHeader] to resource requirement fields", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Set ResourceRequirement on bookingheader and detail without it according to project's primary requirement
        /// </summary>
        protected void MigratePrimaryResourceRequirementBookingHeaderAndDetail()
        {
            upgradeLogger.Log("Setting resource requirement reference on project booking header/details without requirements", System.Diagnostics.TraceEventType.Information);

            var bookingDetailRepo = RepositoryFactory.GetRepository<ResourceBookingDetailRepository>(OrganizationService);

            // The outer join together with the null condition on the intersect key keeps only
            // headers with no intersect row. The other conditions require a project on header and
            // booking and an empty requirement on the booking.
            var fetch = string.Format(@"
            <fetch distinct='false' mapping='logical' aggregate='false'> 
                <entity name='{0}'>
                    <attribute name='bookableresourcebookingheaderid'/>
                    <attribute name='msdyn_resourcerequirement' alias='headerresourcerequirement'/>
                    <attribute name='msdyn_projectid' alias='headerprojectid'/>
                    <link-entity name='msdyn_resourcerequirement_bookingheader' from='bookableresourcebookingheaderid' to='bookableresourcebookingheaderid' link-type='outer'>
                        <attribute name='bookableresourcebookingheaderid'/>
                    </link-entity>
                    <link-entity name ='{1}' from ='header'>
                        <attribute name='bookableresourcebookingid' alias='bookableresourcebookingid'/>                        
                        <attribute name='msdyn_resourcerequirement' alias='bookingresourcerequirement'/>                       
                    </link-entity>
                    <filter type='and'>                        
                        <condition entityname='msdyn_resourcerequirement_bookingheader' attribute='bookableresourcebookingheaderid' operator='null'/>                        
                        <condition entityname='{0}' attribute='msdyn_projectid' operator='not-null'/>
                        <condition entityname='{1}' attribute='msdyn_projectid' operator='not-null'/>
                        <condition entityname='{1}' attribute='msdyn_resourcerequirement' operator='null'/>
                    </filter>                    
                </entity>
            </fetch>", crm.BookableResourceBookingHeader.EntityLogicalName, crm.BookableResourceBooking.EntityLogicalName);

            var relResult = bookingDetailRepo.RetrievePagedEntities(fetch);

            if (relResult.Any())
            {
                // Built after the primaries exist. Bookings of a project without a primary (a
                // template gets none) are left without a requirement.
                Dictionary<EntityReference, crm.ResourceRequirement> projectPrimaryRequirements = allRequirements
                    .Where(r => r.msdyn_IsPrimary == true && r.msdyn_projectid != null)
                    .ToDictionary(req => req.msdyn_projectid);
                // Drops rows whose header project has no primary in allRequirements, so the
                // dictionary lookups below always find a key.
                relResult = relResult.Where(ent => projectPrimaryRequirements.ContainsKey((EntityReference)((AliasedValue)ent.Attributes["headerprojectid"]).Value)).ToList();

                var bookingDetails = relResult.Select(ent =>
                {
                    var detail = new crm.BookableResourceBooking();
                    detail.Id = (Guid)((AliasedValue)ent.Attributes["bookableresourcebookingid"]).Value;
                    // The header's project, not the booking's, picks the primary; the booking also
                    // gets projectBSM.
                    detail.msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, projectPrimaryRequirements[(EntityReference)((AliasedValue)ent.Attributes["headerprojectid"]).Value].Id);
                    detail.msdyn_BookingSetupMetadataId = projectBSM;
                    return detail;
                });

                var bookingDetailUpdateRepo = RepositoryFactory.GetRepository<ResourceBookingDetailRepository>(OrganizationService);

                bookingDetailUpdateRepo.UpdateMultiple(bookingDetails);

                // One update per header, using the primary of the project read from the header's
                // first row; every row of a group shares that header and therefore that project.
                var bookingHeaders = relResult.GroupBy(ent =>
                    (Guid)ent.Attributes["bookableresourcebookingheaderid"])
                    .Select(bookings =>
                    {
                        var header = new crm.BookableResourceBookingHeader();
                        header.Id = bookings.Key;
                        header.msdyn_ResourceRequirement = new EntityReference(crm.ResourceRequirement.EntityLogicalName, projectPrimaryRequirements[(EntityReference)((AliasedValue)bookings.First().Attributes["headerprojectid"]).Value].Id);
                        return header;
                    });

                var bookingHeaderRepo = RepositoryFactory.GetRepository<ResourceBookingHeaderRepository>(OrganizationService);

                bookingHeaderRepo.UpdateMultiple(bookingHeaders);
            }

            upgradeLogger.Log("Done setting resource requirement reference on booking header/details without requirements", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Rewrites every requirement in allRequirements, including new primaries, with projectBSM,
        /// a status and in some cases a new name, then saves them all in one bulk update.
        /// </summary>
        protected void MigrateResourceRequirementBsmAndNameAndStatus()
        {
            upgradeLogger.Log("Updating BSM, name and status fields on resource requirements", System.Diagnostics.TraceEventType.Information);

            // Both status references are resolved once, before the loop, rather than for each
            // requirement.
            EntityReference completeStatus = RequirementStatusRepository.FindOrCreateByStatus(OrganizationService, crm.RequirementStatusCode.Complete).ToEntityReference();

            EntityReference activeStatus = RequirementStatusRepository.FindOrCreateByStatus(OrganizationService, crm.RequirementStatusCode.Active).ToEntityReference();

            string defaultRequirementName = GetDefaultRequirementName();

            allRequirements.ForEach(req =>
            {
                req.msdyn_BookingSetupMetadataId = projectBSM;
                // A requirement whose msdyn_requeststatus equals the Closed code string gets
                // Complete, and any other value, null included, gets Active.
                req.msdyn_Status = req.msdyn_requeststatus == ResourceRequestHelper.GetStatusCodeString(OrganizationService, crm.resourcerequest_statuscode.Closed) ? completeStatus : activeStatus;
                // Only names equal to the default requirement name are replaced with the project
                // subject. Primaries made by this class lack the aliased column, so Contains is
                // false and their name, already the subject, is kept.
                if (req.msdyn_name != null && req.msdyn_name.Equals(defaultRequirementName) && req.Contains("project.msdyn_subject"))
                {
                    req.msdyn_name = (string)((AliasedValue)req["project.msdyn_subject"]).Value;
                }
            });

            var resRepo = RepositoryFactory.GetRepository<ResourceRequirementRepository>(OrganizationService);

            resRepo.UpdateMultiple(allRequirements);

            upgradeLogger.Log("Done updating BSM, name and status fields on resource requirements", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Makes sure the committed and open booking statuses exist and renames them to the
        /// hard-book and soft-book labels.
        /// </summary>
        protected void MigrateBookingStatusLabel()
        {
            upgradeLogger.Log("Updating booking status label", System.Diagnostics.TraceEventType.Information);

            BookingStatusRepository bookingStatusRepo = new BookingStatusRepository(OrganizationService);

            // Also runs in InitializeProjectBSM, but only when the metadata was missing; here it
            // runs on every upgrade.
            FindAndUpdateCanceledStatus(bookingStatusRepo);

            var committedStatus = bookingStatusRepo.FindOrCreateStatusAndCommitType((int)OptionSetValueMappingStatus.committed, new OptionSetValue(192350001), null);

            var tentativeStatus = bookingStatusRepo.FindOrCreateStatusAndCommitType((int)OptionSetValueMappingStatus.open, new OptionSetValue(192350002), null);

            string hardBookLabel = GetHardBookLabel();

            string softBookLabel = GetSoftBookLabel();

            // Writes only when the name differs, so a status that already has the label gets no
            // update call.
            if (committedStatus.Name != hardBookLabel)
            {
                committedStatus.Name = hardBookLabel;

                OrganizationService.Update(committedStatus);
            }

            if (tentativeStatus.Name != softBookLabel)
            {
                tentativeStatus.Name = softBookLabel;

                OrganizationService.Update(tentativeStatus);
            }

            upgradeLogger.Log("Done updating booking status label", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Sets both the schedule assistant and schedule board display flags to true on every
        /// bookable resource, whatever their previous values.
        /// </summary>
        protected void MigrateBookableResourceDisplayOnScheduleBoard()
        {
            upgradeLogger.Log("Updating display on schedulbeboard field on bookable resource", System.Diagnostics.TraceEventType.Information);

            var bookableresourceRepo = RepositoryFactory.GetRepository<BookableResourceRepository>(OrganizationService);

            var qe = new QueryExpression(crm.BookableResource.EntityLogicalName);
            qe.ColumnSet = new ColumnSet("msdyn_displayonscheduleassistant", "msdyn_displayonscheduleboard");

            // Only the two flag columns are requested, so the bulk update below carries just those
            // fields plus the id.
            var allResources = bookableresourceRepo.RetrievePagedEntities(qe).Cast<crm.BookableResource>().ToList();

            allResources.ForEach(res =>
            {
                res.msdyn_DisplayOnScheduleAssistant = true;
                res.msdyn_DisplayOnScheduleBoard = true;
            });

            bookableresourceRepo.UpdateMultiple(allResources);

            upgradeLogger.Log("Done updating display on schedulbeboard field on bookable resource", System.Diagnostics.TraceEventType.Information);
        }
    }
}
