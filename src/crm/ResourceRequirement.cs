/*
 * Gives typed access to a msdyn_resourcerequirement record: a request for a resource on a project,
 * with its role, date range, duration, allocation method, calendar, status and booking setup. Each
 * property reads or writes one attribute by its lower-case logical name, and an absent attribute
 * reads as null.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A resource requirement. Early-bound msdyn_resourcerequirement record.
    /// </summary>
    public class ResourceRequirement : Entity
    {
        public const string EntityLogicalName = "msdyn_resourcerequirement";

        public ResourceRequirement() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        public EntityReference msdyn_projectid { get { return GetAttributeValue<EntityReference>("msdyn_projectid"); } set { SetAttributeValue("msdyn_projectid", value); } }
        public bool? msdyn_IsPrimary { get { return GetAttributeValue<bool?>("msdyn_isprimary"); } set { SetAttributeValue("msdyn_isprimary", value); } }
        public EntityReference msdyn_roleid { get { return GetAttributeValue<EntityReference>("msdyn_roleid"); } set { SetAttributeValue("msdyn_roleid", value); } }
        /// <summary>
        /// This is plain text, unlike msdyn_Status, which is a reference to a status record.
        /// </summary>
        public string msdyn_requeststatus { get { return GetAttributeValue<string>("msdyn_requeststatus"); } set { SetAttributeValue("msdyn_requeststatus", value); } }
        /// <summary>
        /// Setting either date to null stores a null value, which the organization in this program
        /// treats as clearing the field on update.
        /// </summary>
        public DateTime? msdyn_fromdate { get { return GetAttributeValue<DateTime?>("msdyn_fromdate"); } set { SetAttributeValue("msdyn_fromdate", value); } }
        public DateTime? msdyn_todate { get { return GetAttributeValue<DateTime?>("msdyn_todate"); } set { SetAttributeValue("msdyn_todate", value); } }
        public int? msdyn_duration { get { return GetAttributeValue<int?>("msdyn_duration"); } set { SetAttributeValue("msdyn_duration", value); } }
        /// <summary>
        /// This is a raw OptionSetValue. resourcerequirement_msdyn_allocationmethod holds the
        /// HoursPerDay number, which the caller has to wrap in an OptionSetValue.
        /// </summary>
        public OptionSetValue msdyn_allocationmethod { get { return GetAttributeValue<OptionSetValue>("msdyn_allocationmethod"); } set { SetAttributeValue("msdyn_allocationmethod", value); } }
        /// <summary>
        /// The calendar is held as a string, not as an EntityReference.
        /// </summary>
        public string msdyn_CalendarId { get { return GetAttributeValue<string>("msdyn_calendarid"); } set { SetAttributeValue("msdyn_calendarid", value); } }
        public EntityReference msdyn_Status { get { return GetAttributeValue<EntityReference>("msdyn_status"); } set { SetAttributeValue("msdyn_status", value); } }
        public EntityReference msdyn_BookingSetupMetadataId { get { return GetAttributeValue<EntityReference>("msdyn_bookingsetupmetadataid"); } set { SetAttributeValue("msdyn_bookingsetupmetadataid", value); } }
    }
}
