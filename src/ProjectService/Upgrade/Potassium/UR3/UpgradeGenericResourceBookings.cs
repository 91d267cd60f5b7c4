/*
 * Deactivates every active booking header and booking that belongs to the generic bookable
 * resource, marking each one Inactive with an Approved status. The generic resource id is looked
 * up once and used in two queries, one over booking headers and one over bookings. All matches
 * from both queries are queued on a single batching service wrapper, which is flushed once at the
 * end. The logger is optional, and every log call is skipped when it is null.
 */
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System;
using System.Diagnostics;
using System.Linq;
using Task = crm.Task;

namespace PSPackage.ProjectService.Upgrade.Potassium.UR3
{
    public class UpgradeGenericResourceBookings
    {
        private CrmServiceClient crmSvcClient;
        private TraceLogger logger;

        public UpgradeGenericResourceBookings(CrmServiceClient svcClient, TraceLogger logger)
        {
            crmSvcClient = svcClient;
            this.logger = logger;
        }

        /// <summary>
        /// Upgrades generic resource bookings
        /// </summary>
        public void Upgrade()
        {
            if (logger != null)
            {
                logger.Log("Starting to deactivate booking header and details for generic resources", TraceEventType.Information);
            }
            var genericResId = BookableResourceRepository.GetGenericResourceId(crmSvcClient);

            var serviceWrapper = new global::Microsoft.Dynamics.ProjectService.Common.Util.BatchOrganizationService(this.crmSvcClient);

            var headerQueryExpr = new QueryExpression(crm.BookableResourceBookingHeader.EntityLogicalName);
            // Only the id and statecode are requested, so each entity sent back through Update
            // carries little beyond its id and the new state and status values set below.
            headerQueryExpr.ColumnSet = new ColumnSet("bookableresourcebookingheaderid", "statecode");
            headerQueryExpr.Criteria.AddCondition(new ConditionExpression("msdyn_bookableresourceid", ConditionOperator.Equal, genericResId));
            // A statecode of 0 limits the query to active headers, so headers that are already
            // inactive are left untouched.
            headerQueryExpr.Criteria.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, 0));

            var headerRepo = RepositoryFactory.GetRepository<ResourceBookingHeaderRepository>(crmSvcClient, false);
            // ToArray reads all pages before any update is queued, and the array length is reused
            // in the final log message.
            var headerColl = headerRepo.RetrievePagedEntities(headerQueryExpr).ToArray();

            foreach (var header in headerColl)
            {
                header["statecode"] = new OptionSetValue((int)crm.BookableResourceBookingHeaderState.Inactive);
                header["statuscode"] = new OptionSetValue((int)crm.BookableResourceBookingHeader_StatusCode.Approved);
                serviceWrapper.Update(header);
            }

            var bookingDetailQuery = new QueryExpression(crm.BookableResourceBooking.EntityLogicalName);
            bookingDetailQuery.ColumnSet = new ColumnSet("bookableresourcebookingid", "statecode");
            // Bookings reference the resource through the resource field, while headers use
            // msdyn_bookableresourceid.
            bookingDetailQuery.Criteria.AddCondition(new ConditionExpression("resource", ConditionOperator.Equal, genericResId));
            bookingDetailQuery.Criteria.AddCondition(new ConditionExpression("statecode", ConditionOperator.Equal, 0));

            var bookingDetailRepo = RepositoryFactory.GetRepository<ResourceBookingDetailRepository>(crmSvcClient, false);
            var bookingDetailsColl = bookingDetailRepo.RetrievePagedEntities(bookingDetailQuery).ToArray();

            foreach (var bookingDetail in bookingDetailsColl)
            {
                bookingDetail["statecode"] = new OptionSetValue((int)crm.BookableResourceBookingState.Inactive);
                bookingDetail["statuscode"] = new OptionSetValue((int)crm.BookableResourceBooking_StatusCode.Approved);
                serviceWrapper.Update(bookingDetail);
            }
            // A single flush after both loops sends whatever updates the wrapper still holds, and
            // the finish message is logged only after it returns.
            serviceWrapper.FlushBatch();

            if (logger != null)
            {
                logger.Log($"Finished deactivating {headerColl.Count()} booking headers and {bookingDetailsColl.Count()} booking details", TraceEventType.Information);
            }
        }
    }
}
