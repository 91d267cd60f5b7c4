/*
 * Gives typed access to a msdyn_requirementorganizationunit record, which links one resource
 * requirement to one organizational unit. Each property reads or writes one attribute by its
 * lower-case logical name, and the constant gives the base Entity its logical name.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// An organizational unit a requirement is limited to. Early-bound msdyn_requirementorganizationunit record.
    /// </summary>
    public class RequirementOrganizationUnit : Entity
    {
        public const string EntityLogicalName = "msdyn_requirementorganizationunit";

        public RequirementOrganizationUnit() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
        public EntityReference msdyn_OrganizationalUnit { get { return GetAttributeValue<EntityReference>("msdyn_organizationalunit"); } set { SetAttributeValue("msdyn_organizationalunit", value); } }
    }
}
