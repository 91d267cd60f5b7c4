/*
 * Fills in the contour of resource assignments whose planned work is still null, then deactivates
 * every active assignment detail record. Assignment ids come from AssignmentRepository. Their
 * detail rows are fetched with paged FetchXML, grouped per parent assignment and turned into time
 * slices for SetContour. The updates are sent in batches of 10. The deactivation pass always runs
 * after the contour pass, whether or not any assignment needed upgrading.
 */
namespace PSPackage.Upgrade
{
    using Microsoft.Dynamics.ProjectService.Common.Repository;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using crm;
    using Microsoft.Dynamics.ProjectService.Plugins;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
    using Microsoft.Xrm.Tooling.Connector;

    /// <summary>
    /// Resource Assignment Upgrade Class
    /// </summary>
    public class UpgradeResourceAssignment
    {
        private CrmServiceClient crmSvcClient;
        private TraceLogger upgradeLogger;
        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeResourceAssignment(CrmServiceClient svcClient, TraceLogger logger)
        {
            crmSvcClient = svcClient;
            upgradeLogger = logger;
        }

        /// <summary>
        /// Upgrade assignment details
        /// </summary>
        public void UpgradeAssignmentDetails()
        {
            // Only logging checks for a null logger; the upgrade itself runs without one.
            if (upgradeLogger != null) upgradeLogger.Log("Starting to upgrade resource assignment details", System.Diagnostics.TraceEventType.Information);
            var query = new QueryExpression(ResourceAssignment.EntityLogicalName);
            // Only assignments with no planned work are selected. Only their ids are read, because
            // nothing else from the header is used.
            var cond = new ConditionExpression(ResourceAssignment.Fields.msdyn_plannedwork, ConditionOperator.Null);
            query.ColumnSet = new ColumnSet(ResourceAssignment.Fields.msdyn_resourceassignmentId);
            query.Criteria.AddCondition(cond);

            var repository = new AssignmentRepository(crmSvcClient);
            var assignments = repository.RetrievePagedEntities(query);

            // With no matching assignments the contour pass is skipped, but the deactivation pass
            // below still runs.
            if (assignments.Any())
            {
                // All header ids go into a single "in" condition of one FetchXML query.
                var assignmentDetails = RetrieveAssignmentDetailsByHeaderIds(assignments.Select(x => x.Id).ToArray());
                if (assignmentDetails.Entities.Any())
                {
                    var entityCollection = new List<Entity>();
                    // Details are grouped by their parent assignment id, so an assignment with no
                    // detail rows forms no group and gets no update.
                    var groupedAssignmentDetails = assignmentDetails.Entities.ToLookup(x => x.GetAttributeValue<EntityReference>(ResourceAssignmentDetail.Fields.msdyn_resourceassignmentId).Id);
                    foreach (var group in groupedAssignmentDetails)
                    {
                        // Each detail becomes a slice that starts at msdyn_from and lasts
                        // msdyn_duration minutes. For example, a from time of 09:00 with a
                        // duration of 480 gives an 8-hour slice ending at 17:00. A missing
                        // duration reads as 0 and gives a zero-length slice.
                        var timeSlices = group.Select(detail => new TimeSlice(detail.GetAttributeValue<DateTime>(ResourceAssignmentDetail.Fields.msdyn_from), TimeSpan.FromMinutes(detail.GetAttributeValue<int>(ResourceAssignmentDetail.Fields.msdyn_duration))));
                        // The new entity carries only the id, so the update writes just the
                        // attributes that SetContour sets.
                        var headerAssignment = new ResourceAssignment()
                        {
                            Id = group.Key
                        };
                        headerAssignment.SetContour(timeSlices);

                        entityCollection.Add(headerAssignment);
                    }

                    // Updates are grouped with a batch size of 10, and each batch request is
                    // executed in turn.
                    var batchRequests = entityCollection.AsUpdateBatches(10);
                    foreach (var request in batchRequests.Values)
                    {
                        crmSvcClient.Execute(request);
                    }
                }
            }

            // Every active detail record is selected here, not only the details of the assignments
            // updated above.
            var activeAssignmentDetails = RetrieveActiveAssignmentDetails();

            //Disable Assignment Details
            foreach (var detail in activeAssignmentDetails.Entities)
            {
                // State and status are set together to Inactive so the pair stays consistent in
                // one update.
                detail[ResourceAssignmentDetail.Fields.StateCode] = new OptionSetValue((int)ResourceAssignmentDetail.State.Inactive);
                detail[ResourceAssignmentDetail.Fields.StatusCode] = new OptionSetValue((int)ResourceAssignmentDetail.Status.Inactive);
            }

            var requests = activeAssignmentDetails.Entities.AsUpdateBatches(10);
            foreach (var request in requests.Values)
            {
                crmSvcClient.Execute(request);
            }
            if (upgradeLogger != null) upgradeLogger.Log("Finished upgrading resource assignment details", System.Diagnostics.TraceEventType.Information);
        }

        /// <summary>
        /// Retrieve active assignment details
        /// </summary>
        /// <returns></returns>
        private EntityCollection RetrieveActiveAssignmentDetails()
        {
            // A statecode of 0 selects only active detail rows.
            string condition = @"<condition attribute = 'statecode' operator= 'eq' value = '0' />";
            string msdyn_resourceassignmentdetails_fetchXml = string.Format(@"<fetch distinct = 'false' mapping='logical' aggregate = 'false'> 
                <entity name='msdyn_resourceassignmentdetail'>
                    <attribute name = 'msdyn_resourceassignmentid'/>                    
                    <filter type='and'>
                        {0}
                    </filter>
                </entity>
            </fetch>", condition);

            // The page index starts at 1, and each call asks for up to 5000 rows. The paging
            // cookie returned by one page is passed into the next call. The loop stops once the
            // client reports no more records. For example, 12,000 rows are read as pages 1, 2 and
            // 3 of 5000, 5000 and 2000.
            var fetchIndex = 1;
            var fetchCount = 5000;
            string cookie = string.Empty;
            // Receives the paging cookie for the next page.
            string morerecord = string.Empty;
            bool more = true;
            var retrievedDetailList = new EntityCollection();
            while (more)
            {
                retrievedDetailList.Entities.AddRange(crmSvcClient.GetEntityDataByFetchSearchEC(msdyn_resourceassignmentdetails_fetchXml, fetchCount, fetchIndex++, cookie, out morerecord, out more).Entities);
                cookie = morerecord;
            }

            return retrievedDetailList;
        }

        /// <summary>
        /// Retrieve assignment details by header asssignment id's
        /// </summary>
        /// <param name="assignmentIds"></param>
        /// <returns></returns>
        private EntityCollection RetrieveAssignmentDetailsByHeaderIds(Guid[] assignmentIds)
        {
            // Builds one "in" condition with a value element per id. For example, two ids give a
            // condition holding two value elements. The caller only reaches this with a non-empty
            // id list.
            string headAssignmentCondition = @"<condition operator='in' attribute='msdyn_resourceassignmentid'>";
            foreach (var entityId in assignmentIds)
            {
                headAssignmentCondition += string.Format("<value>{0}</value>", entityId);
            }
            headAssignmentCondition += @"</condition>";
            string msdyn_resourceassignmentdetails_fetchXml = string.Format(@"<fetch distinct = 'false' mapping='logical' aggregate = 'false'> 
                <entity name='msdyn_resourceassignmentdetail'>
                    <attribute name = 'msdyn_from'/>
                    <attribute name = 'msdyn_duration'/>
                    <attribute name = 'msdyn_resourceassignmentid'/>
                    <filter type = 'and'>
                        {0}
                    </filter>                                
                </entity>
            </fetch>", headAssignmentCondition);

            // Uses the same paging loop as RetrieveActiveAssignmentDetails: 5000 rows per page,
            // with the cookie carried from page to page until no more records are reported.
            var fetchIndex = 1;
            var fetchCount = 5000;
            string cookie = string.Empty;
            string morerecord = string.Empty;
            bool more = true;
            var retrievedDetailList = new EntityCollection();
            while (more)
            {
                retrievedDetailList.Entities.AddRange(crmSvcClient.GetEntityDataByFetchSearchEC(msdyn_resourceassignmentdetails_fetchXml, fetchCount, fetchIndex++, cookie, out morerecord, out more).Entities);
                cookie = morerecord;
            }

            return retrievedDetailList;
        }
    }
}
