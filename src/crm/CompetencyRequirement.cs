/*
 * Typed view of a msdyn_characteristicreqforteammember record linking a characteristic and a
 * rating value to a resource requirement; most properties are plain attribute reads and writes,
 * while statecode converts between the stored option and an enum.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A competency a team member must have (the older form of a requirement characteristic). Early-bound msdyn_characteristicreqforteammember record.
    /// </summary>
    public class CompetencyRequirement : Entity
    {
        public const string EntityLogicalName = "msdyn_characteristicreqforteammember";

        public CompetencyRequirement() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        public EntityReference msdyn_Characteristic { get { return GetAttributeValue<EntityReference>("msdyn_characteristic"); } set { SetAttributeValue("msdyn_characteristic", value); } }
        public EntityReference msdyn_ratingvalue { get { return GetAttributeValue<EntityReference>("msdyn_ratingvalue"); } set { SetAttributeValue("msdyn_ratingvalue", value); } }
        public EntityReference msdyn_resourcerequirementid { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirementid"); } set { SetAttributeValue("msdyn_resourcerequirementid", value); } }
        /// <summary>
        /// The getter turns the stored OptionSetValue into requirementcharacteristicState by its
        /// integer value, or gives null when statecode is absent; the setter writes null for null
        /// and otherwise wraps the enum's integer in a new OptionSetValue.
        /// </summary>
        public requirementcharacteristicState? statecode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (requirementcharacteristicState?)null : (requirementcharacteristicState)v.Value; } set { SetAttributeValue("statecode", value == null ? null : new OptionSetValue((int)value.Value)); } }
        /// <summary>
        /// statuscode stays a raw OptionSetValue with no enum conversion.
        /// </summary>
        public OptionSetValue statuscode { get { return GetAttributeValue<OptionSetValue>("statuscode"); } set { SetAttributeValue("statuscode", value); } }
    }
}
