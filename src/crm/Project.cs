/*
 * Typed view of an msdyn_project record holding its subject, schedule end, calendar id and its
 * planned, actual and total cost amounts, each read and written under its lowercase logical name.
 * SetupData uses its EntityLogicalName as the key of the project's booking setup metadata and of
 * the schedule board tabs it creates.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A project. Early-bound msdyn_project record.
    /// </summary>
    public class Project : Entity
    {
        public const string EntityLogicalName = "msdyn_project";

        public Project() : base(EntityLogicalName)
        {
        }

        public string msdyn_subject { get { return GetAttributeValue<string>("msdyn_subject"); } set { SetAttributeValue("msdyn_subject", value); } }
        public DateTime? msdyn_scheduledend { get { return GetAttributeValue<DateTime?>("msdyn_scheduledend"); } set { SetAttributeValue("msdyn_scheduledend", value); } }
        public string msdyn_calendarid { get { return GetAttributeValue<string>("msdyn_calendarid"); } set { SetAttributeValue("msdyn_calendarid", value); } }
        /// <summary>
        /// Each Money property reads as null when its attribute was neither retrieved nor set, not
        /// as a zero amount.
        /// </summary>
        public Money msdyn_plannedlaborcost { get { return GetAttributeValue<Money>("msdyn_plannedlaborcost"); } set { SetAttributeValue("msdyn_plannedlaborcost", value); } }
        public Money msdyn_plannedexpensecost { get { return GetAttributeValue<Money>("msdyn_plannedexpensecost"); } set { SetAttributeValue("msdyn_plannedexpensecost", value); } }
        public Money msdyn_actuallaborcost { get { return GetAttributeValue<Money>("msdyn_actuallaborcost"); } set { SetAttributeValue("msdyn_actuallaborcost", value); } }
        public Money msdyn_actualexpensecost { get { return GetAttributeValue<Money>("msdyn_actualexpensecost"); } set { SetAttributeValue("msdyn_actualexpensecost", value); } }
        public Money msdyn_TotalPlannedCost { get { return GetAttributeValue<Money>("msdyn_totalplannedcost"); } set { SetAttributeValue("msdyn_totalplannedcost", value); } }
        public Money msdyn_TotalActualCost { get { return GetAttributeValue<Money>("msdyn_totalactualcost"); } set { SetAttributeValue("msdyn_totalactualcost", value); } }

        /// <summary>
        /// The project's start: its scheduled start, or null when none is set.
        /// </summary>
        public DateTime? GetStartDate()
        {
            // The scheduled start has no property of its own and is read by attribute name; when
            // absent it gives null because the requested type is nullable.
            return GetAttributeValue<DateTime?>("msdyn_scheduledstart");
        }
    }
}
