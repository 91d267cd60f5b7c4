using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Common.DataContracts
{
    /// <summary>
    /// An opportunity. Early-bound opportunity record.
    /// </summary>
    public class Opportunity : Entity
    {
        public const string EntityLogicalName = "opportunity";

        public Opportunity() : base(EntityLogicalName)
        {
        }
    }
}
