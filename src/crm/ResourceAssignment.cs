using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.ProjectService.Common.Extensions;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A resource's assignment to a project task. Early-bound msdyn_resourceassignment record.
    /// </summary>
    public class ResourceAssignment : Entity
    {
        public const string EntityLogicalName = "msdyn_resourceassignment";

        /// <summary>
        /// Attribute names of the assignment.
        /// </summary>
        public static class Fields
        {
            public const string msdyn_resourceassignmentId = "msdyn_resourceassignmentid";
            public const string msdyn_taskid = "msdyn_taskid";
            public const string msdyn_plannedwork = "msdyn_plannedwork";
        }

        public ResourceAssignment() : base(EntityLogicalName)
        {
        }

        public Guid? msdyn_resourceassignmentId { get { return GetAttributeValue<Guid?>(Fields.msdyn_resourceassignmentId); } set { SetAttributeValue(Fields.msdyn_resourceassignmentId, value); Id = value ?? Guid.Empty; } }
        public EntityReference msdyn_taskid { get { return GetAttributeValue<EntityReference>(Fields.msdyn_taskid); } set { SetAttributeValue(Fields.msdyn_taskid, value); } }

        /// <summary>
        /// Writes the work slices, in time order, as the planned work contour; each slice's value
        /// is its length in hours.
        /// </summary>
        public void SetContour(IEnumerable<TimeSlice> timeSlices)
        {
            SetAttributeValue(Fields.msdyn_plannedwork, ContourExtensions.Serialize(timeSlices.OrderBy(s => s.Start)
                .Select(s => new ContourSlice(s.Start, s.Start + s.Duration, (decimal)s.Duration.TotalHours))));
        }
    }
}
