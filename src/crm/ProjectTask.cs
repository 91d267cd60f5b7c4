/*
 * Typed view of an msdyn_projecttask record: its place in the project and task tree, its
 * scheduling dates and flags, effort, resource needs, cost, and three contour strings. Most
 * properties are plain reads and writes of one attribute by logical name, reading null when
 * absent; only msdyn_projecttaskId also touches the record's Id.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A task of a project. Early-bound msdyn_projecttask record.
    /// </summary>
    public class ProjectTask : Entity
    {
        public const string EntityLogicalName = "msdyn_projecttask";

        public ProjectTask() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Setting this id also sets the record's Id, so a task built from this property alone
        /// already carries that Id; setting null stores null in the attribute and sets Id to
        /// Guid.Empty.
        /// </summary>
        public Guid? msdyn_projecttaskId { get { return GetAttributeValue<Guid?>("msdyn_projecttaskid"); } set { SetAttributeValue("msdyn_projecttaskid", value); Id = value ?? Guid.Empty; } }
        public string msdyn_subject { get { return GetAttributeValue<string>("msdyn_subject"); } set { SetAttributeValue("msdyn_subject", value); } }
        public EntityReference msdyn_project { get { return GetAttributeValue<EntityReference>("msdyn_project"); } set { SetAttributeValue("msdyn_project", value); } }
        /// <summary>
        /// References another msdyn_projecttask record; setting it writes only msdyn_parenttask and
        /// leaves msdyn_project unchanged.
        /// </summary>
        public EntityReference msdyn_parenttask { get { return GetAttributeValue<EntityReference>("msdyn_parenttask"); } set { SetAttributeValue("msdyn_parenttask", value); } }
        /// <summary>
        /// Nullable, so an unset flag reads as null and callers must decide whether that means
        /// false.
        /// </summary>
        public bool? msdyn_IsLineTask { get { return GetAttributeValue<bool?>("msdyn_islinetask"); } set { SetAttributeValue("msdyn_islinetask", value); } }
        public int? msdyn_numberofresources { get { return GetAttributeValue<int?>("msdyn_numberofresources"); } set { SetAttributeValue("msdyn_numberofresources", value); } }
        public double? msdyn_Effort { get { return GetAttributeValue<double?>("msdyn_effort"); } set { SetAttributeValue("msdyn_effort", value); } }
        public EntityReference msdyn_resourcecategory { get { return GetAttributeValue<EntityReference>("msdyn_resourcecategory"); } set { SetAttributeValue("msdyn_resourcecategory", value); } }
        public DateTime? msdyn_scheduledstart { get { return GetAttributeValue<DateTime?>("msdyn_scheduledstart"); } set { SetAttributeValue("msdyn_scheduledstart", value); } }
        public DateTime? msdyn_scheduledend { get { return GetAttributeValue<DateTime?>("msdyn_scheduledend"); } set { SetAttributeValue("msdyn_scheduledend", value); } }
        public bool? msdyn_autoscheduling { get { return GetAttributeValue<bool?>("msdyn_autoscheduling"); } set { SetAttributeValue("msdyn_autoscheduling", value); } }
        public string msdyn_WBSID { get { return GetAttributeValue<string>("msdyn_wbsid"); } set { SetAttributeValue("msdyn_wbsid", value); } }
        /// <summary>
        /// A decimal, unlike msdyn_Effort which is a double; mixing the two in arithmetic needs an
        /// explicit conversion.
        /// </summary>
        public decimal? msdyn_ResourceUtilization { get { return GetAttributeValue<decimal?>("msdyn_resourceutilization"); } set { SetAttributeValue("msdyn_resourceutilization", value); } }
        public EntityReference msdyn_ResourceOrganizationalUnitId { get { return GetAttributeValue<EntityReference>("msdyn_resourceorganizationalunitid"); } set { SetAttributeValue("msdyn_resourceorganizationalunitid", value); } }
        public Money msdyn_plannedCost { get { return GetAttributeValue<Money>("msdyn_plannedcost"); } set { SetAttributeValue("msdyn_plannedcost", value); } }
        /// <summary>
        /// The three contours are kept as plain strings; this class neither parses nor checks their
        /// content.
        /// </summary>
        public string msdyn_costestimatecontour { get { return GetAttributeValue<string>("msdyn_costestimatecontour"); } set { SetAttributeValue("msdyn_costestimatecontour", value); } }
        public string msdyn_salesestimatecontour { get { return GetAttributeValue<string>("msdyn_salesestimatecontour"); } set { SetAttributeValue("msdyn_salesestimatecontour", value); } }
        public string msdyn_effortcontour { get { return GetAttributeValue<string>("msdyn_effortcontour"); } set { SetAttributeValue("msdyn_effortcontour", value); } }
    }
}
