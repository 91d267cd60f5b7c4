/*
 * Gives typed access to an msdyn_projectapproval record. Each property reads or writes its
 * lowercase attribute in the record's attribute collection, whatever the property's casing, so an
 * unset reference reads as null.
 */
using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.DataContracts
{
    /// <summary>
    /// A project approval. Early-bound msdyn_projectapproval record.
    /// </summary>
    public class ProjectApproval : Entity
    {
        public const string EntityLogicalName = "msdyn_projectapproval";

        public ProjectApproval() : base(EntityLogicalName)
        {
        }

        public EntityReference msdyn_bookableresource { get { return GetAttributeValue<EntityReference>("msdyn_bookableresource"); } set { SetAttributeValue("msdyn_bookableresource", value); } }
        public EntityReference msdyn_SubmittedBy { get { return GetAttributeValue<EntityReference>("msdyn_submittedby"); } set { SetAttributeValue("msdyn_submittedby", value); } }
    }
}
