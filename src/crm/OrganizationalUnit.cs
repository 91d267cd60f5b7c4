using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// An organizational unit. Early-bound msdyn_organizationalunit record.
    /// </summary>
    public class OrganizationalUnit : Entity
    {
        public const string EntityLogicalName = "msdyn_organizationalunit";

        public OrganizationalUnit() : base(EntityLogicalName)
        {
        }
    }
}
