/*
 * Gives typed access to a msdyn_requirementcharacteristic record. Each property reads or writes
 * one attribute of the underlying Entity by its lower-case logical name, so the record can be
 * filled in and sent to the organization service as it is. The references tie a resource
 * requirement to a characteristic and a rating value.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A characteristic a requirement asks for. Early-bound msdyn_requirementcharacteristic record.
    /// </summary>
    public class RequirementCharacteristic : Entity
    {
        public const string EntityLogicalName = "msdyn_requirementcharacteristic";

        public RequirementCharacteristic() : base(EntityLogicalName)
        {
        }

        public string msdyn_name { get { return GetAttributeValue<string>("msdyn_name"); } set { SetAttributeValue("msdyn_name", value); } }
        public EntityReference msdyn_Characteristic { get { return GetAttributeValue<EntityReference>("msdyn_characteristic"); } set { SetAttributeValue("msdyn_characteristic", value); } }
        public EntityReference msdyn_RatingValue { get { return GetAttributeValue<EntityReference>("msdyn_ratingvalue"); } set { SetAttributeValue("msdyn_ratingvalue", value); } }
        public EntityReference msdyn_ResourceRequirement { get { return GetAttributeValue<EntityReference>("msdyn_resourcerequirement"); } set { SetAttributeValue("msdyn_resourcerequirement", value); } }
        /// <summary>
        /// The attribute is stored as an OptionSetValue but exposed as the nullable enum. An absent
        /// attribute reads as null, and any stored integer is cast without checking that the enum
        /// defines it. Setting null stores a null value.
        /// </summary>
        public requirementcharacteristicState? statecode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (requirementcharacteristicState?)null : (requirementcharacteristicState)v.Value; } set { SetAttributeValue("statecode", value == null ? null : new OptionSetValue((int)value.Value)); } }
        public OptionSetValue statuscode { get { return GetAttributeValue<OptionSetValue>("statuscode"); } set { SetAttributeValue("statuscode", value); } }
    }
}
