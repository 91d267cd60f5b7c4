using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// The booking setup of an entity that can be scheduled. Early-bound msdyn_bookingsetupmetadata record.
    /// </summary>
    public class BookingSetupMetadata : Entity
    {
        public const string EntityLogicalName = "msdyn_bookingsetupmetadata";

        public BookingSetupMetadata() : base(EntityLogicalName)
        {
        }
    }
}
