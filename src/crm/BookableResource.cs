/*
 * Early-bound wrapper over a bookableresource record: each property reads and writes one attribute
 * in the record's attribute collection by its lowercase logical name.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A bookable resource. Early-bound bookableresource record.
    /// </summary>
    public class BookableResource : Entity
    {
        public const string EntityLogicalName = "bookableresource";

        public BookableResource() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// A nullable bool, so a flag that is not set reads as null rather than false.
        /// </summary>
        public bool? msdyn_DisplayOnScheduleAssistant { get { return GetAttributeValue<bool?>("msdyn_displayonscheduleassistant"); } set { SetAttributeValue("msdyn_displayonscheduleassistant", value); } }
        public bool? msdyn_DisplayOnScheduleBoard { get { return GetAttributeValue<bool?>("msdyn_displayonscheduleboard"); } set { SetAttributeValue("msdyn_displayonscheduleboard", value); } }
    }
}
