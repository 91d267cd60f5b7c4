/*
 * Gives typed access to a msdyn_requirementresourcepreference record, which names a bookable
 * resource as preferred for one resource requirement. Each property reads or writes one attribute
 * by its lower-case logical name.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A resource preferred for a requirement. Early-bound msdyn_requirementresourcepreference record.
    /// </summary>
    public class RequirementResourcePreference : Entity
    {
        public const string EntityLogicalName = "msdyn_requirementresourcepreference";

        public RequirementResourcePreference() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        /// <summary>
        /// This is left as a raw OptionSetValue. requirementresourcepreference_msdyn_preferencetype
        /// holds the number for Resource, which callers must wrap in an OptionSetValue themselves.
        /// </summary>
        public OptionSetValue msdyn_PreferenceType { get { return GetAttributeValue<OptionSetValue>("msdyn_preferencetype"); } set { SetAttributeValue("msdyn_preferencetype", value); } }
        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
        public EntityReference msdyn_BookableResource { get { return GetAttributeValue<EntityReference>("msdyn_bookableresource"); } set { SetAttributeValue("msdyn_bookableresource", value); } }
    }
}
