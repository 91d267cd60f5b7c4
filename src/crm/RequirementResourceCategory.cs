/*
 * Gives typed access to a msdyn_requirementresourcecategory record, which links one resource
 * requirement to one resource category. Each property reads or writes a single attribute by its
 * lower-case logical name, whatever the case of the property name.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A resource category (role) a requirement asks for. Early-bound msdyn_requirementresourcecategory record.
    /// </summary>
    public class RequirementResourceCategory : Entity
    {
        public const string EntityLogicalName = "msdyn_requirementresourcecategory";

        public RequirementResourceCategory() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        public EntityReference msdyn_ResourceCategory { get { return GetAttributeValue<EntityReference>("msdyn_resourcecategory"); } set { SetAttributeValue("msdyn_resourcecategory", value); } }
        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
    }
}
