/*
 * Repository for the msdyn_resourcerequirement_bookableresource entity; all query and update
 * behaviour is inherited from EntityRepository<Entity>.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk.Query;

namespace PSPackage.Upgrade
{
    public class ResourceRequirementBookableResourceRepository : EntityRepository<Entity>
    {
        public ResourceRequirementBookableResourceRepository(IOrganizationService organizationService)
            : base(organizationService)
        {
        }

        public override string EntityLogicalName
        {
            // Must match the entity's logical name exactly, since it is the only entity-specific
            // member.
            get { return "msdyn_resourcerequirement_bookableresource"; }
        }
    }
}
