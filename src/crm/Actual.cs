using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// An actual (time or expense) of a project. Early-bound msdyn_actual record.
    /// </summary>
    public class Actual : Entity
    {
        public const string EntityLogicalName = "msdyn_actual";

        public Actual() : base(EntityLogicalName)
        {
        }

        public EntityReference msdyn_Project { get { return GetAttributeValue<EntityReference>("msdyn_project"); } set { SetAttributeValue("msdyn_project", value); } }
        public Money msdyn_Amount { get { return GetAttributeValue<Money>("msdyn_amount"); } set { SetAttributeValue("msdyn_amount", value); } }
    }
}
