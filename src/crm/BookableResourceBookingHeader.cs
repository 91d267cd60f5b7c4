/*
 * Typed view of a booking header record with one property, the referenced resource requirement,
 * stored under msdyn_resourcerequirement; it reads as null when that attribute is not set.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A booking header grouping booking details. Early-bound bookableresourcebookingheader record.
    /// </summary>
    public class BookableResourceBookingHeader : Entity
    {
        public const string EntityLogicalName = "bookableresourcebookingheader";

        public BookableResourceBookingHeader() : base(EntityLogicalName)
        {
        }

        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
    }
}
