/*
 * Typed view of a bookingstatus record; SetupData queries this entity by its logical name and
 * filters its status attribute against OptionSetValueMappingStatus values.
 */
using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A booking status. Early-bound bookingstatus record.
    /// </summary>
    public class BookingStatus : Entity
    {
        public const string EntityLogicalName = "bookingstatus";

        public BookingStatus() : base(EntityLogicalName)
        {
        }

        public string Name { get { return GetAttributeValue<string>("name"); } set { SetAttributeValue("name", value); } }
        /// <summary>
        /// Holds the raw option, e.g. value 3 for canceled.
        /// </summary>
        public OptionSetValue Status { get { return GetAttributeValue<OptionSetValue>("status"); } set { SetAttributeValue("status", value); } }
    }
}
