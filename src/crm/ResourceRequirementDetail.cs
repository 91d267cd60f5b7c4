/*
 * Gives typed access to a msdyn_resourcerequirementdetail record, which is one time slot with a
 * start and an end. The properties read and write the from, to and modifiedby attributes, and each
 * reads as null when absent.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A time slot of a resource requirement. Early-bound msdyn_resourcerequirementdetail record.
    /// </summary>
    public class ResourceRequirementDetail : Entity
    {
        public const string EntityLogicalName = "msdyn_resourcerequirementdetail";

        public ResourceRequirementDetail() : base(EntityLogicalName)
        {
        }

        public DateTime? msdyn_from { get { return GetAttributeValue<DateTime?>("msdyn_from"); } set { SetAttributeValue("msdyn_from", value); } }
        public DateTime? msdyn_to { get { return GetAttributeValue<DateTime?>("msdyn_to"); } set { SetAttributeValue("msdyn_to", value); } }
        public EntityReference ModifiedBy { get { return GetAttributeValue<EntityReference>("modifiedby"); } set { SetAttributeValue("modifiedby", value); } }
    }
}
