/*
 * Gives typed access to an opportunityproduct record. The constructor fixes the logical name, and
 * each property reads or writes its attribute in the record's attribute collection, so an unset
 * attribute reads as null.
 */
using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.DataContracts
{
    /// <summary>
    /// A line of an opportunity. Early-bound opportunityproduct record.
    /// </summary>
    public class OpportunityLine : Entity
    {
        public const string EntityLogicalName = "opportunityproduct";

        public OpportunityLine() : base(EntityLogicalName)
        {
        }

        public EntityReference OpportunityId { get { return GetAttributeValue<EntityReference>("opportunityid"); } set { SetAttributeValue("opportunityid", value); } }
        public int? LineItemNumber { get { return GetAttributeValue<int?>("lineitemnumber"); } set { SetAttributeValue("lineitemnumber", value); } }
    }
}
