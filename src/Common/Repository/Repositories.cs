using Microsoft.Xrm.Sdk;
using DC = Microsoft.Dynamics.ProjectService.Common.DataContracts;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// Project approvals (msdyn_projectapproval).
    /// </summary>
    public class ProjectApprovalRepository : EntityRepository<DC.ProjectApproval>
    {
        public ProjectApprovalRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Opportunity lines (opportunityproduct).
    /// </summary>
    public class OpportunityLineRepository : EntityRepository<DC.OpportunityLine>
    {
        public OpportunityLineRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Projects (msdyn_project).
    /// </summary>
    public class ProjectRepository : EntityRepository<crm.Project>
    {
        public ProjectRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Resource assignments (msdyn_resourceassignment).
    /// </summary>
    public class AssignmentRepository : EntityRepository<crm.ResourceAssignment>
    {
        public AssignmentRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Booking headers (bookableresourcebookingheader).
    /// </summary>
    public class ResourceBookingHeaderRepository : EntityRepository<crm.BookableResourceBookingHeader>
    {
        public ResourceBookingHeaderRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Booking details (bookableresourcebooking), handled as untyped entities because callers also
    /// run fetches rooted at the booking header through it.
    /// </summary>
    public class ResourceBookingDetailRepository : EntityRepository<Entity>
    {
        public ResourceBookingDetailRepository(IOrganizationService service) : base(service)
        {
        }

        public override string EntityLogicalName
        {
            get { return crm.BookableResourceBooking.EntityLogicalName; }
        }
    }

    /// <summary>
    /// Requirement characteristics (msdyn_requirementcharacteristic).
    /// </summary>
    public class RequirementCharacteristicRepository : EntityRepository<crm.RequirementCharacteristic>
    {
        public RequirementCharacteristicRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Requirement resource preferences (msdyn_requirementresourcepreference).
    /// </summary>
    public class RequirementResourcePreferenceRepository : EntityRepository<crm.RequirementResourcePreference>
    {
        public RequirementResourcePreferenceRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Requirement organization units (msdyn_requirementorganizationunit).
    /// </summary>
    public class RequirementOrganizationUnitRepository : EntityRepository<crm.RequirementOrganizationUnit>
    {
        public RequirementOrganizationUnitRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Requirement resource categories (msdyn_requirementresourcecategory).
    /// </summary>
    public class RequirementResourceCategoryRepository : EntityRepository<crm.RequirementResourceCategory>
    {
        public RequirementResourceCategoryRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Resource requirements (msdyn_resourcerequirement).
    /// </summary>
    public class ResourceRequirementRepository : EntityRepository<crm.ResourceRequirement>
    {
        public ResourceRequirementRepository(IOrganizationService service) : base(service)
        {
        }
    }

    /// <summary>
    /// Resource requirement details (msdyn_resourcerequirementdetail).
    /// </summary>
    public class ResourceRequirementDetailRepository : EntityRepository<crm.ResourceRequirementDetail>
    {
        public ResourceRequirementDetailRepository(IOrganizationService service) : base(service)
        {
        }
    }
}
