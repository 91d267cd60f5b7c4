/*
 * Typed view of a bookableresourcebooking record; its two properties read and write references by
 * logical name, and each gives null when its attribute is absent.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A booking (booking detail) of a resource. Early-bound bookableresourcebooking record.
    /// </summary>
    public class BookableResourceBooking : Entity
    {
        public const string EntityLogicalName = "bookableresourcebooking";

        public BookableResourceBooking() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// The string key, not the property name, decides which attribute is read and sent to the
        /// server.
        /// </summary>
        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
        public EntityReference msdyn_BookingSetupMetadataId { get { return GetAttributeValue<EntityReference>("msdyn_bookingsetupmetadataid"); } set { SetAttributeValue("msdyn_bookingsetupmetadataid", value); } }
    }
}
